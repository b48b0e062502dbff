/*
 * Manages login accounts and organizations: it saves or deletes an account together with its role
 * assignments and module ACLs, deletes organizations, and sets or checks passwords. Passwords are
 * encrypted and verified only through the provider from PasswordProviderLocator. Account save and
 * delete run their steps inside one DbEntities transaction that is committed only at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZENSANIA.Data;
using ZENSANIA.Data.ORM;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.Linq;
using ZENSANIA.Services;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using System.Security;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// 账户服务的实现。
    /// </summary>
    [ServiceBind(typeof(IAccountService))]
    [ServiceObject("账户管理服务", "")]
    public class AccountService : DataService, IAccountService
    {
        #region IAccountService 成员
        /// <summary>
        /// 删除账户。
        /// </summary>
        /// <param name="account">账户对象。</param>
        public void Delete(Account account)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    // The account row is removed first; the ACL and grouping deletes below are
                    // keyed on its LoginID.
                    account.Delete();
                    //删除账户权限
                    db.ACLs.Delete(m => m.Privileger == account.LoginID
                        && db.Modules.Select(n => n.Guid).Contains(m.PObject));
                    //删除角色分配
                    db.AccountGroupings.Delete(m => m.LoginID == account.LoginID);
                    
                    // Commit is reached only if every step above succeeded; an exception leaves
                    // the transaction uncommitted when it is disposed.
                    trans.Commit();
                }
            }
        }
        /// <summary>
        /// 删除机构。
        /// </summary>
        /// <param name="category">机构编码。</param>
        public void DeleteOrganization(string category)
        {
            Organization item;
            // Both guards must pass before deleting: an organization still referenced by accounts
            // or by child organizations (ParentID) is refused with an exception.
            if (new DataEntityQuery<Account>().Count(m => m.OrganID == category) > 0)
                throw new Exception("机构下关联有账户");
            if (new DataEntityQuery<Organization>().Count(m => m.ParentID == category) > 0)
                throw new Exception("机构下存在下级机构");
            // Only the key is needed to delete, so a bare entity is built with Guid set to the
            // organization code.
            item = new Organization() { Guid = category, Name = category };
            item.Delete();
        }
        /// <summary>
        /// 保存账户信息。
        /// </summary>
        /// <param name="account">账户对象。</param>
        /// <param name="password">账户口令。</param>
        /// <param name="roleList">账户权限角色列表。</param>
        /// <param name="aclList">账户权限列表。</param>
        public void UpdateAccount(Account account, string password, List<string> roleList, List<ACL> aclList)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    // ExistsInDb sets account.Exists, which chooses between Update and Insert
                    // below.
                    account.ExistsInDb();
                    if (account.Exists)
                    {
                        // An empty password on an existing account leaves the Password value
                        // already on the object, so callers can save other fields without
                        // resetting the password.
                        if (password.Length > 0)
                            account.Password = PasswordProviding.PasswordProviderLocator.GetInstance().PasswordProvider.Encrypt(password);
                        account.Password = account.Password;
                        account.Update();
                    }
                    else
                    {
                        // New accounts always get an encrypted password, even when the supplied
                        // one is empty.
                        account.Password = PasswordProviding.PasswordProviderLocator.GetInstance().PasswordProvider.Encrypt(password);
                        account.Insert();
                    }
                    //更新账户角色
                    db.AccountGroupings.Delete(m => m.LoginID == account.LoginID);
                    // Roles are replaced wholesale: all existing groupings for this LoginID were
                    // deleted above, then one row is inserted per name; a duplicate name yields a
                    // duplicate row.
                    foreach (string role in roleList)
                        (new AccountGrouping() { LoginID = account.LoginID, RoleName = role }).Insert();
                    //更新账户权限
                    db.ACLs.Delete(m => m.Privileger == account.LoginID
                        && db.Modules.Select(p => p.Guid).Contains(m.PObject));
                    // The delete above only removes ACLs whose PObject is a module Guid, so other
                    // ACLs for this account survive; entries in aclList are inserted as given.
                    foreach (ACL acl in aclList)
                        acl.Insert();

                    trans.Commit();
                }
            }
        }
        /// <summary>
        /// 更改用户口令
        /// </summary>
        /// <param name="LoginID">用户帐号</param>
        /// <param name="password">新口令</param>
        public void UpdatePassword(string LoginID, string password)
        {
            Account account = new Account();
            account.LoginID = LoginID;
            // Loads the stored row by LoginID so the Update below writes back its other fields
            // unchanged.
            account.Read();
            account.Password = PasswordProviding.PasswordProviderLocator.GetInstance().PasswordProvider.Encrypt(password);
            account.Update();
        }
        /// <summary>
        /// 验证口令
        /// </summary>
        /// <param name="loginID">登录账号</param>
        /// <param name="password">待验证口令</param>
        public bool VerifyPassword(string loginID, string password)
        {
            byte[] passwordHash;
            var account = new DataEntityQuery<Account>().Where(m => m.LoginID == loginID).FirstOrDefault();
            // An unknown login raises SecurityException instead of returning false.
            if (account == null)
                throw new SecurityException("“" + loginID + "”登录账号不存在");
            passwordHash = account.Password;
            return PasswordProviding.PasswordProviderLocator.GetInstance().PasswordProvider.Verify(password, passwordHash);
        }
        /// <summary>
        /// 获取已分配某角色的所有账户
        /// </summary>
        /// <param name="roleName">角色名称</param>
        public List<Account> GetAccounts(string roleName)
        {
            using (DbEntities db = new DbEntities())
            {
                // ToList runs the query before the using block disposes db; returns accounts whose
                // LoginID appears in a grouping with this role name.
                return (from c in db.Accounts
                        where (from g in db.AccountGroupings
                               where g.RoleName == roleName
                               select g.LoginID).Contains(c.LoginID)
                        select c).ToList();
            }
        }
        #endregion
    }
}
