/*
 * Manages roles: deleting a role, rewriting its account links and permissions, and listing the
 * roles of a login. DeleteRole and UpdateRole each open a context and transaction, change the
 * role, then call applyAccounts to remove the role's account links and module ACLs. Links and ACLs
 * match the role by its Name. If any step throws, Commit is never reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ZENSANIA.Services;
using ZENSANIA.Data.Linq;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.ORM;
using ZENSANIA.Explorer.BLL.Contracts;

namespace ZENSANIA.Explorer.BLL
{    
    [ServiceObject("角色管理服务")]
    [ServiceBind(typeof(IRoleService))]

    public class RoleService : DataService, IRoleService
    {
        /// <summary>
        /// Deletes the role row, then clears its account links and module ACLs.
        /// </summary>
        public void DeleteRole(Role role)
        {
            using (DbEntities db = new DbEntities())
            using (DbTransaction tran = db.CreateTransaction())
            {
                #region 删除角色
                db.Roles.Delete(role);
                #endregion

                #region 删除角色关联的授权记录
                applyAccounts(role);
                #endregion

                tran.Commit();
            }
        }

        /// <summary>
        /// Saves the role, removes its old links and module ACLs, then inserts one AccountGrouping
        /// per entry in accounts, duplicates included, and inserts every given ACL.
        /// </summary>
        public void UpdateRole(Role role, List<string> accounts, List<ACL> acls)
        {
            using (DbEntities db = new DbEntities())
            using (DbTransaction tran = db.CreateTransaction())
            {
                #region 保存角色名
                role.Save();
                #endregion
                
                #region 更新角色关联的模块权限
                //1、先删除角色关联的授权记录
                applyAccounts(role);
                    
                //2、重新插入新的关联授权列表
                foreach (String each in accounts)
                    new AccountGrouping { LoginID = each, RoleName = role.Name }.Insert();
                #endregion                
                
                #region 更新角色权限
                foreach (ACL each in acls)
                    each.Insert();
                #endregion
                
                tran.Commit();
            }
        }

        /// <summary>
        /// Deletes every AccountGrouping for the role's Name, and only those ACLs whose PObject is
        /// some Module's Guid; ACLs on other objects stay.
        /// </summary>
        private void applyAccounts(Role role)
        {
            using (DbEntities db = new DbEntities())
            {
                #region 删除角色关联的授权记录
                db.AccountGroupings
                .Delete(a => a.RoleName == role.Name);
                #endregion          

                #region 删除角色原先的模块授权记录
                db.ACLs
                .Delete(a => a.Privileger == role.Name && db.Modules.Select(m => m.Guid).Contains(a.PObject));
                #endregion
            }
        }

        /// <summary>
        /// Returns roles whose Name is among the RoleNames grouped under LoginID, or an empty list.
        /// ToList runs the query before the context is disposed.
        /// </summary>
        public List<Role> GetRoles(String LoginID)
        {
            using (DbEntities db = new DbEntities())
                return db.Roles
                         .Where(a => db.AccountGroupings
                                       .Where(b => b.LoginID == LoginID)
                                       .Select(c => c.RoleName)
                                       .Contains(a.Name))
                         .ToList();
        }
    }
}
