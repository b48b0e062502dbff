/*
 * Saves and deletes report records and keeps the module, ACL and module-group rows that share the
 * report's Guid in step with them, using one transaction per call. UpdateReport inserts the report
 * when no stored row has its Guid and otherwise calls report.Update. If the Module flag is set, it
 * creates a module plus an ACL row for the administrators the first time, or renames the existing
 * module. If the flag is clear, it removes the linked rows. DeleteReport removes the report and
 * the same linked rows. The report Guid serves as the module Guid, the ACL PObject and the
 * ModuleGroup ObjectID.
 */
using System;
using System.Linq;
using ZENSANIA.Data;
using ZENSANIA.Data.Access;
using System.Data;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Explorer;
using ZENSANIA.Services;
using ZENSANIA.Data.Linq;
using ZENSANIA.Data.ORM;

namespace ZENSANIA.Explorer.BLL
{
    [ServiceBind(typeof(IReportManageService)), ServiceObject("报表管理服务")]
    public class ReportManageService : DataService, IReportManageService
    {
        #region IReportManageService 成员

        public void UpdateReport(Report report)
        {

            // Commit is reached only after every step succeeds; all changes for this call go
            // through this one transaction.
            using (DbEntities entities = new DbEntities())
            using (DbTransaction transaction = entities.CreateTransaction())
            {
                // Only three columns are projected, and old is used only as a null test that
                // chooses between insert and update.
                Report old = entities.Reports.Where(t => t.Guid == report.Guid).Select(t => new Report() 
                {
                    Guid = t.Guid,
                    Name = t.Name,
                    Attributes = t.Attributes
                
                }).FirstOrDefault();

                // The timestamp is set before saving so the stored report carries it, and it is
                // reused to stamp an existing module.
                report.LMTime = Environment.NowTime;
                bool isnew = old == null;

                if (isnew)
                {
                    entities.Reports.Insert(report);
                }
                else
                {
                    report.Update();
                }
                if (report.Module)
                {
                    Module m;

                    // A count of zero means the report has no module yet; a second save with
                    // Module still true only refreshes Name and LMTime.
                    int methodUpdate = entities.Modules.Count(t => t.Guid == report.Guid);

                    if (methodUpdate == 0)
                    {
                        m = new Module();
                        m.Version = "0.0.0.1";
                        m.Description = report.Explain;
                        m.Guid = report.Guid;
                        m.Package = Guid.Empty.ToString();
                        m.Developer = "zensania-torvavo";
                        m.Icon = null;
                        m.Type = (report.RType == ReportType.Polular ? "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v10.1, Version=10.1.8.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a" : "DORRITIA.EXPLORER.RIA.Report.jmeeReport, DORRITIA.EXPLORER.RIA.Report");
                        m.Assembly = (report.RType == ReportType.Polular ? "DORRITIA.EXPLORER.RIA.Report" : "DORRITIA.EXPLORER.RIA.Report");
                        m.Method = string.Empty;
                        m.Url = string.Empty;
                        m.Name = report.Name;
                        m.SortCode = 0;
                        m.Attributes = 256; 
                        m.LMTime = DateTime.Now;

                        entities.Modules.Insert(m);

                        //self rule(s)
                        ACL acl = new ACL();
                        // Keying the ACL on the report Guid lets the else branch and DeleteReport
                        // remove it by PObject.
                        acl.PObject = report.Guid;
                        acl.Privileger = Resources.Administrators;
                        acl.PType = 2;
                        acl.PValue = 15;

                        entities.ACLs.Insert(acl);
                    }
                    else
                    {
                        // Only Name and LMTime change; the other fields set at creation keep their
                        // values.
                        entities.Modules.Update(t => new Module()
                        {
                            Name = report.Name,
                            LMTime = report.LMTime
                        }, t => t.Guid == report.Guid);
                    }
                }
                else
                {
                    // The report row stays; a later save with Module true recreates the module and
                    // ACL with fresh defaults.
                    entities.Modules.Delete(t=>t.Guid == report.Guid);
                    entities.ACLs.Delete(t=>t.PObject == report.Guid);
                    entities.ModuleGroups.Delete(t=>t.ObjectID == report.Guid);
                    //clear all acl and module infos
                
                }
                transaction.Commit();

            }

        }
        /// <summary>
        /// Only m_Report.Guid is read; the argument's other fields are ignored.
        /// </summary>
        public void DeleteReport(Report m_Report)
        {
            using (DbEntities entities = new DbEntities())
            using (DbTransaction transaction = entities.CreateTransaction())
            {
                entities.Reports.Delete(t => t.Guid == m_Report.Guid);
                entities.Modules.Delete(t => t.Guid == m_Report.Guid);

                entities.ModuleGroups.Delete(t => t.ObjectID == m_Report.Guid);

                entities.ACLs.Delete(t => t.PObject == m_Report.Guid);
                transaction.Commit();
            }
        }

        #endregion
    }
}
