/*
 * Manages the access marks stored in the ACLs table. Clear deletes marks filtered by object GUID,
 * privileger, or both. Demand returns the highest mark a login holds on a module, either directly
 * or through any of its roles. The flag overload then checks that every requested bit is present
 * in that value.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.Data;
using ZENSANIA.Services;
using ZENSANIA.Security;
using ZENSANIA.Data;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data.Linq;
using System.Linq.Expressions;
using ZENSANIA.Explorer;

namespace ZENSANIA.Explorer.BLL
{
    [ServiceObject("访问控制/权限验证服务")]
    [ServiceBind(typeof(IACLService))]
    public class ACLService : DataService, IACLService
    { 
        public void Clear(Guid guid)
        {
            this.Clear(guid, string.Empty);
        }

        public void Clear(string privileger)
        {
            this.Clear(Guid.Empty, privileger);
        }

        public void Clear(Guid guid, string privileger)
        {
            using (DbEntities db = new DbEntities())
            {
                // Object keys are compared as uppercase GUID strings, and Guid.Empty switches the
                // object filter off.
                var PO = guid == Guid.Empty ? string.Empty : guid.ToString().ToUpper();
                // If both filters are off, every row is deleted.
                db.ACLs.Delete(p => (PO == string.Empty || p.PObject == PO) && (privileger == string.Empty || p.Privileger == privileger));//guid为空时，表示清除所有对象的权限标记
            }
        }
        [SecurityMethod]
        public int Demand(Guid module, string loginID)
        {
            // The match ignores case. int.MaxValue has every non-sign bit set, so any non-negative
            // flag request passes.
            if(string.Compare(loginID, "admin", true)==0)//根据业务逻辑决定的是否拥有管理员都有全部权限
            {
                return int.MaxValue;
            }
            using (DbEntities db = new DbEntities())
            {
                // Casting to int? makes Max return null when no rows match, and that becomes 0.
                // For example, roles holding 3 and 5 give 5.
                return db.ACLs.Where(p => (p.Privileger == loginID || db.AccountGroupings.Where(s => s.LoginID == loginID).Select(r => r.RoleName).Contains(p.Privileger))
                    && p.PObject == module.ToString().ToUpper()).Max(p => (int?)p.PValue) ?? 0;
            }
        }
        [SecurityMethod]
        public bool Demand(Guid module, string loginID, int privileges)
        {
            var current = this.Demand(module, loginID);
            // All requested bits must be set. With current 5 (binary 101), a request for 4 passes
            // and a request for 2 fails.
            return (current & privileges) == privileges;
        }
    }
}
