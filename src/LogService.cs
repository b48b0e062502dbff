/*
 * Records an event per call by filling a Log entity with the caller's login ID, event text, host
 * and IP, plus a fresh ID and timestamp, then inserting it.
 */
using System;
using ZENSANIA.Services;
using ZENSANIA.Data.ORM;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data;
using ZENSANIA.Security;

namespace ZENSANIA.Explorer.BLL
{
    [ServiceObject("日志记录服务", "")]
    [ServiceBind(typeof(ILogService))]
    public class LogService : ILogService
    {
        [SecurityMethod, System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Log(string LoginID, string Info, string HostName, string IpAddress)
        {
            #region
            ZENSANIA.Explorer.Entities.Log log = new Log();
            // A new GUID in upper-case hyphenated form, 36 characters.
            log.ID = Guid.NewGuid().ToString().ToUpper();
            log.LoginID = LoginID;
            log.Event = Info;
            // Local machine time, not UTC.
            log.EventTime = DateTime.Now;
            log.HostName = HostName;
            log.IpAddress = IpAddress;
            log.Insert();
            #endregion
        }

        public LogService() { }

    }
}
