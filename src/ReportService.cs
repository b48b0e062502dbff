/*
 * Looks up a report's stored metadata by GUID or by name, optionally only if it changed after a
 * given time; the overloads without a time pass 1970-01-01 so any later modification matches.
 */
using System;
using ZENSANIA.Services;
using ZENSANIA.Data;
using ZENSANIA.Data.Linq;

using System.Linq;
using ZENSANIA.Explorer.Entities;

namespace ZENSANIA.Explorer.BLL
{
    [ZENSANIA.Services.ServiceObject("报表服务")]
    [ServiceBind(typeof(IReportService))]
    public class ReportService : DataService, IReportService
    {
        public string GetMetadata(Guid reportID)
        {
            return GetMetadata(reportID, DateTime.Parse("1970-01-01 00:00:00"));
        }

        public string GetMetadata(Guid reportID, DateTime updateTime)
        {
            // The GUID is compared in uppercase string form, and LMTime must be strictly later
            // than updateTime, so a missing or unchanged report yields an empty string.
            var r = new DataEntityQuery<Report>()
               .FirstOrDefault(m => m.Guid == reportID.ToString().ToUpper() && m.LMTime > updateTime);
            if (r != null)
                return r.Metadata;
            return string.Empty;
        }

        public string GetMetadata(string name)
        {
            return GetMetadata(name, DateTime.Parse("1970-01-01 00:00:00"));
        }

        public string GetMetadata(string name, DateTime updateTime)
        {
            var r = new DataEntityQuery<Report>()
               .FirstOrDefault(m => m.Name == name && m.LMTime > updateTime);
            if (r != null)
                return r.Metadata;
            return string.Empty;
        }
    }
}
