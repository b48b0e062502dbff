/*
 * Keeps modules and their access-control entries in step in the database. It installs, uninstalls,
 * updates with a replacement set of ACLs, lists the modules of a group and rewrites sort orders.
 * Each write method opens its own DbEntities context and transaction, runs every step and calls
 * Commit only after all of them succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Data;
using ZENSANIA.Services;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data.ORM;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.Linq;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// 模块管理服务
    /// </summary>
    [ServiceBind(typeof(IModuleService))]
    [ServiceObject("模块管理服务")]
    public class ModuleService : DataService, IModuleService
    {
        /// <summary>
        /// 安装模块
        /// </summary>
        /// <param name="module">要安装的模块</param>
        public void InstallModule(Module module)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    // ExistsInDb sets module.Exists, which decides between the update path and the
                    // first-time insert path.
                    module.ExistsInDb();
                    if (module.Exists)
                    {
                        module.Update();
                    }
                    else
                    {
                        // A new module gets the current time, an empty Url and sort code 0,
                        // whatever the caller supplied.
                        module.LMTime = ZENSANIA.Environment.NowTime;
                        module.Url = string.Empty;
                        module.SortCode = 0;
                        module.Insert();
                        // Any ACL rows left under this Guid are cleared first, so the default
                        // grant below is the only entry after the insert.
                        db.ACLs.Delete(a => a.PObject == module.Guid);

                        // The default entry grants Permission.SA the module administrator type
                        // with value 15 on this module.
                        ACL acl = new ACL();
                        acl.PObject = module.Guid;
                        acl.Privileger = Permission.SA;
                        acl.PType = PrivilegerType.ModuleAdmininterator;
                        acl.PValue = 15;
                        acl.Insert();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 卸载模块
        /// </summary>
        /// <param name="module">要卸载的模块</param>
        public void UnstallModule(Module module)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    // After the module row is deleted, its ACLs and group memberships, keyed by
                    // the same Guid, are removed in the same transaction so none are left pointing
                    // at it.
                    module.Delete();
                    db.ACLs.Delete(a => a.PObject == module.Guid);
                    db.ModuleGroups.Delete(f => f.ObjectID == module.Guid);
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 更新模块和相应的ACLs
        /// </summary>
        /// <param name="module">模块</param>
        /// <param name="acls">ACL列表</param>
        public void UpdateModule(Module module, List<ACL> acls)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    module.LMTime = ZENSANIA.Environment.NowTime;
                    module.Update();
                    //先删除以往关联的ACLs
                    db.ACLs.Delete(a => a.PObject == module.Guid);
                    //再插入更新后的ACLs
                    foreach (ACL acl in acls)
                    {
                        // Each ACL is inserted as passed; this method does not set PObject, so an
                        // entry links to the module only if the caller set it.
                        acl.Insert();
                    }
                    trans.Commit();
                }
            }
        }
      
        /// <summary>
        /// 获取某个组中的模块
        /// </summary>
        /// <param name="groupID">组ID</param>
        /// <returns>某个组中的模块</returns>
        public List<Module> GetModules(Guid groupID)
        {
            using (DbEntities db = new DbEntities())
            {
                // GroupID is matched against the upper-case string form of the Guid, so a group
                // stored in lower-case text would match nothing. Modules are chosen by whether
                // their Guid appears among that group's ObjectIDs.
                return db.Modules.Where(m => db.ModuleGroups.Where(g => g.GroupID == groupID.ToString().ToUpper()).Select(g => g.ObjectID).Contains(m.Guid)).ToList();
            }
        }

        /// <summary>
        /// 更新模块的排序号
        /// </summary>
        /// <param name="modules">模块列表</param>
        public void UpdateSortCode(List<Module> modules)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction dbTran = db.CreateTransaction())
                {
                    foreach (var item in modules)
                    {
                        // Only SortCode and LMTime are written for the row whose Guid matches; an
                        // item with no matching row changes nothing.
                        db.Modules.Update(m => m.Guid == item.Guid, m => new Module() { SortCode = item.SortCode, LMTime = ZENSANIA.Environment.NowTime });
                    }
                    dbTran.Commit();
                }
            }
        }
    }
}
