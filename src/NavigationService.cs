/*
 * Builds the navigation tree for one login. It loads groups, modules and module-to-group link rows
 * from DbEntities, then narrows the modules to those the login may see. The visible modules are
 * joined to their groups, and each group's ancestors are added so the tree can be drawn from its
 * roots. The system user is matched on module type prefix and an attribute bit, while other logins
 * are matched through direct or role-based ACL entries. A cached setting can further limit a
 * non-system login's groups to those named in its ACLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Services;
using ZENSANIA.Data;
using ZENSANIA.Explorer.Entities;
using System.Linq.Expressions;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// Has no fields; each GetNavigation call opens and disposes its own DbEntities context.
    /// </summary>
    [ServiceBind(typeof(INavigationService))]
    [ServiceObject("登录导航服务", "")]
    public class NavigationService : DataService, INavigationService
    {
        /// <summary>
        /// 按loginID获取用户导航树
        /// </summary>
        /// <param name="loginID"></param>
        /// <returns></returns>
        public NavigationResult GetNavigation(String loginID)
        {
            #region 准备环境数据
            var result = new NavigationResult();
            using (var db = new DbEntities())
            {
                #region 先获取数据
                // All groups are loaded into memory because the ancestor walk below searches this
                // list.
                var Groups = db.NavigateGroups.ToList();

                // Modules are projected and materialised so the later filters and joins run in
                // memory.
                var Modules = (from a in db.Modules
                               select new Module
                               {
                                   Guid = a.Guid,
                                   Name = a.Name,
                                   Assembly = a.Assembly,
                                   Type = a.Type,
                                   Method = a.Method,
                                   Description = a.Description,
                                   Attributes = a.Attributes,
                                   Version = a.Version,
                                   Developer = a.Developer,
                                   SortCode = a.SortCode,
                                   Package = a.Package,
                                   LMTime = a.LMTime
                               }).ToList();

                var Groups_Navigate = db.ModuleGroups.ToList();


                // Stays empty for the system user and is filled only for other logins, which the
                // final group filter relies on.
                var ACLs = new List<ACL>();



                if (String.Compare(loginID, Consts.SID_SYSTEM_USER, true) == 0)
                {
                    // Keeps modules whose Type has the given prefix and whose attribute bit 256 is
                    // clear.
                    Modules = Modules.Where(c => c.Type.StartsWith("ZENSANIA.”‡…What") && ((c.Attributes & 256) != 256)).ToList();
                }
                else
                {
                    // PType 1 entries grant to the login itself; PType 2 entries grant to any role
                    // the login holds through AccountGroupings.
                    ACLs = (from f in db.ACLs
                            where (f.Privileger == loginID && f.PType == 1)
                            ||
                             (f.PType == 2 && db.AccountGroupings.Where(a => a.LoginID == loginID).Select(a => a.RoleName).Distinct().Contains(f.Privileger))
                            select f).ToList();
                    // PObject values are upper-cased before being compared with each module Guid
                    // as stored.
                    Modules = Modules.Where(c => ACLs.Select(p => p.PObject.ToUpper()).Distinct().Contains(c.Guid)).ToList();
                }
                #endregion

                // Bits 32 and 16 exclude a module for every login; for example, Attributes 48 or
                // 16 is dropped, and 8 is kept.
                int ExcludedFlagHigh = 32;
                int ExcludedFlagLow = 16;
                Modules = Modules.Where(p => (p.Attributes & ExcludedFlagHigh) != ExcludedFlagHigh
                && (p.Attributes & ExcludedFlagLow) != ExcludedFlagLow).ToList();

                // A link row whose group or module is missing yields nothing, and a module linked
                // to two groups yields two entries.
                var linked = (from c in Groups_Navigate
                              from d in Groups.Where(p => p.ID.ToUpper() == c.GroupID.ToUpper())
                              select new { c, d } into x
                              from m in Modules.Where(c => c.Guid.ToUpper() == x.c.ObjectID.ToUpper())
                              select new NavigateModule
                              {
                                  Guid = x.c.ObjectID,
                                  Name = m.Name,
                                  Assembly = m.Assembly,
                                  Type = m.Type,
                                  Description = m.Description,
                                  Developer = m.Developer,
                                  Version = m.Version,
                                  Attributes = m.Attributes,
                                  SortCode = m.SortCode,
                                  Package = m.Package,
                                  LMTime = m.LMTime,
                                  GroupID = x.c.GroupID,
                                  GroupName = x.d.Name
                              }).ToList();

                result.Modules = linked.OrderBy(c => c.SortCode).ToList();

                // Only groups that directly hold a visible module are kept at first.
                result.Groups = Groups.Where(c => result.Modules.Select(p => p.GroupID).ToList().Contains(c.ID)).ToList();

             
                var xList = result.Groups.ToList();
                // Each pass climbs one level, adding the parents of the previous pass's groups,
                // and stops when no parent is found.
                while (true)
                {
                    xList = Groups.Where(c => xList.Select(x => x.ParentID).Contains(c.ID)).ToList();
                    if (xList.Count == 0) break;
                    foreach (var o in xList)
                    {
                        result.Groups.Add(o);
                    }
                }
                if (String.Compare(loginID, Consts.SID_SYSTEM_USER, true) != 0)
                {
                    // For non-system logins, when the cached setting equals the configured value,
                    // groups are trimmed to IDs that appear as an ACL PObject.
                    string code = new AppSettingService().CacheGet(Consts.USER_NAVIGATION_SETTING, Consts.USER_NAVIGATION_SETTING_CODE);
                    if (code == Consts.USER_NAVIGATION_SETTING_CODE_VALUE)
                    {
                        result.Groups = result.Groups.Where(c => ACLs.Select(p => p.PObject).Contains(c.ID)).ToList();
                    }
                }
            }

            result.Modules = result.Modules.Where(c => c.GroupID != String.Empty).OrderBy(c => c.SortCode).ToList();
            // Distinct removes duplicate group instances, such as a shared parent added twice by
            // the walk.
            result.Groups = result.Groups.OrderBy(c => c.SortCode).Distinct().ToList();

            return result;
            #endregion
        }
    }
}
