/*
 * Tests the role, permission, ACL and navigation services against the database. Each test inserts
 * its own rows under fresh ids from Id(), calls a service obtained through Service<T>(), and then
 * reads rows back through Rows. Acl, Mod and Group each return the id they insert, so calls can be
 * nested: Acl(who, 2, Acl(who, 1, Group())) builds one group that has both a type-1 and a type-2
 * ACL for who. ACL objects that stand for modules are stored as upper-case Guid strings, which is
 * why the tests call ToString().ToUpper().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>
    /// Roles, permissions, ACL checks and the navigation tree (its helpers serve ModuleTests too).
    /// </summary>
    public class AccessTests
    {
        /// <summary>
        /// Inserts one ACL row and returns its object so the call can wrap another helper; PValue
        /// defaults to 15.
        /// </summary>
        internal static string Acl(string privileger, int type, string obj, int value = 15)
        {
            new ACL { Privileger = privileger, PType = type, PObject = obj, PValue = value }.Insert();
            return obj;
        }

        /// <summary>
        /// Inserts a module with SortCode 5, links it to the group through ModuleGroup, and returns
        /// its new guid.
        /// </summary>
        internal static string Mod(string group, int attributes = 0, string type = "T")
        {
            string m = Id();
            new Module { Guid = m, Name = "M", Type = type, Attributes = attributes, SortCode = 5, Url = "u" }.Insert();
            new ModuleGroup { GroupID = group, ObjectID = m }.Insert();
            return m;
        }

        internal static string Group(string parent = null, int attributes = 0)
        {
            string g = Id();
            new NavigateGroup { ID = g, ParentID = parent, Attributes = attributes }.Insert();
            return g;
        }

        /// <summary>
        /// The filter and selector are Func delegates, not expressions, so the whole table is read
        /// and filtered in memory. Values are sorted as strings, so assertions do not depend on row
        /// order.
        /// </summary>
        internal static string[] Rows<T>(Func<DbEntities, IQueryable<T>> table, Func<T, bool> where, Func<T, object> value)
        {
            using (DbEntities db = new DbEntities())
                return table(db).Where(where).Select(x => value(x).ToString()).OrderBy(s => s).ToArray();
        }

        private static string[] Acls(string privileger)
        {
            // Encodes each ACL as type, object and value concatenated; for example, type 2 on
            // object m with value 7 gives "2" + m + "7".
            return Rows(d => d.ACLs, a => a.Privileger == privileger, a => a.PType + a.PObject + a.PValue);
        }

        private static void Grant(string login, string role)
        {
            new AccountGrouping { LoginID = login, RoleName = role }.Insert();
        }

        [Fact]
        public void UpdateRoleSavesItAndReplacesItsAccountsAndModuleAcls()
        {
            // The role starts with an ACL on a module (m) and one on an id that is no module
            // (other), both with value 1.
            string role = Id(), b = Id(), m = Acl(role, 2, Mod(Id()), 1), other = Acl(role, 2, Id(), 1);
            new Role { Name = role }.Insert();
            Grant(Id(), role);
            Service<IRoleService>().UpdateRole(new Role { Name = role }, new List<string> { b }, new List<ACL> { new ACL { Privileger = role, PType = 2, PObject = m, PValue = 7 } });
            Assert.Equal(new[] { role }, Rows(d => d.Roles, r => r.Name == role, r => r.Name));
            Assert.Equal(new[] { b }, Rows(d => d.AccountGroupings, x => x.RoleName == role, x => x.LoginID));
            // Only the module ACL is replaced, here with value 7; the ACL on other keeps value 1.
            Assert.Equal(new[] { "2" + m + "7", "2" + other + "1" }.OrderBy(s => s), Acls(role));
        }

        [Fact]
        public void DeleteRoleRemovesItsGroupingsAndModuleAcls()
        {
            string role = Id();
            new Role { Name = role }.Insert();
            Grant(Id(), role);
            Acl(role, 2, Mod(Id()));
            Service<IRoleService>().DeleteRole(new Role { Name = role });
            Assert.Empty(Rows(d => d.Roles, r => r.Name == role, r => r.Name));
            Assert.Empty(Rows(d => d.AccountGroupings, x => x.RoleName == role, x => x.LoginID));
            Assert.Empty(Acls(role));
        }

        [Fact]
        public void GetRolesReturnsOnlyTheRolesOfTheLogin()
        {
            string r1 = Id(), r2 = Id(), login = Id();
            new Role { Name = r1 }.Insert();
            new Role { Name = r2 }.Insert();
            Grant(login, r1);
            Assert.Equal(new[] { r1 }, Service<IRoleService>().GetRoles(login).Select(r => r.Name));
        }

        [Fact]
        public void UpdatePermissionsReplacesNavigationOrAllAclsOfTheType()
        {
            // who has group g1 with a type-1 and a type-2 ACL, and a type-1 ACL on x, which is no
            // group.
            string who = Id(), g1 = Acl(who, 2, Acl(who, 1, Group())), g2 = Group(), x = Acl(who, 1, Id());
            IPermissionService service = Service<IPermissionService>();
            service.UpdatePermissions(who, 1, new List<string> { g2.ToLower(), g2 }, true);
            // With the flag true, only type-1 ACLs on groups are replaced: g1's row goes, x and
            // the type-2 row stay, and g2 listed in two casings yields one row.
            Assert.Equal(new[] { "1" + g2 + "15", "1" + x + "15", "2" + g1 + "15" }.OrderBy(s => s), Acls(who));
            // With the flag false, every type-1 ACL is replaced, x's included.
            service.UpdatePermissions(who, 1, new List<string> { g1 }, false);
            Assert.Equal(new[] { "1" + g1 + "15", "2" + g1 + "15" }, Acls(who));
        }

        [Fact]
        public void DemandGivesTheHighestAclOfTheUserAndItsRolesOrEverythingToAdmin()
        {
            Guid module = Guid.NewGuid();
            string m = module.ToString().ToUpper(), user = Id(), role = Id();
            Grant(user, role);
            Acl(user, 1, m, 3);
            Acl(role, 2, m, 12);
            Acl(Id(), 2, m, 64);
            Acl(user, 1, Id(), 64);
            // The user's own 3 and its role's 12 are compared and the higher, 12, is returned. The
            // 64 held by an unrelated privileger, and the 64 on another object, do not count.
            Assert.Equal(12, Service<IACLService>().Demand(module, user));
            // The login "ADMIN" gets int.MaxValue even though it has no ACL.
            Assert.Equal(int.MaxValue, Service<IACLService>().Demand(module, "ADMIN"));
        }

        [Fact]
        public void DemandWithPrivilegesTestsAllTheirBitsAndAUserWithoutAclHasNone()
        {
            Guid module = Guid.NewGuid();
            string user = Id();
            Acl(user, 1, module.ToString().ToUpper(), 5);
            // 5 has bits 4 and 1 set, so asking for 4 passes; 6 also needs bit 2 and fails, and a
            // login with no ACL fails too.
            Assert.True(Service<IACLService>().Demand(module, user, 4));
            Assert.False(Service<IACLService>().Demand(module, user, 6));
            Assert.False(Service<IACLService>().Demand(module, Id(), 4));
        }

        [Fact]
        public void ClearRemovesAclsByObjectByPrivilegerAndByBoth()
        {
            Guid g1 = Guid.NewGuid(), g2 = Guid.NewGuid();
            string o1 = g1.ToString().ToUpper(), o2 = g2.ToString().ToUpper(), p = Id(), q = Id(), r = Id();
            Acl(p, 1, Acl(q, 1, Acl(r, 1, o2)));
            Acl(p, 1, Acl(q, 1, o1));
            IACLService service = Service<IACLService>();
            // Removes only q's row on o2; the next two calls remove every privilerger's rows on o1
            // and then all of r's rows, so p keeps only its row on o2.
            service.Clear(g2, q);
            Assert.Equal(new[] { "1" + o1 + "15" }, Acls(q));
            service.Clear(g1);
            service.Clear(r);
            Assert.Empty(Acls(q).Concat(Acls(r)));
            Assert.Equal(new[] { "1" + o2 + "15" }, Acls(p));
        }

        [Fact]
        public void GetNavigationGivesTheModulesOfTheUsersAndRolesAclsInTheirGroupsWithParents()
        {
            // m1 is reached through the user's type-1 ACL and m2 through the role's type-2 ACL.
            // The other modules in g have the user at type 2, the role at type 1, or attributes 16
            // or 32, so they are left out.
            string user = Id(), role = Id(), parent = Group(), g = Group(parent), m1 = Acl(user, 1, Mod(g)), m2 = Acl(role, 2, Mod(g));
            Grant(user, role);
            Acl(user, 2, Mod(g));
            Acl(role, 1, Mod(g));
            Acl(user, 1, Mod(g, 16));
            Acl(user, 1, Mod(g, 32));
            NavigationResult result = Service<INavigationService>().GetNavigation(user);
            Assert.Equal(new[] { m1, m2 }.OrderBy(s => s), result.Modules.Select(x => x.Guid).OrderBy(s => s));
            // The parent of g is returned along with g, although it holds no module.
            Assert.Equal(new[] { g, parent }.OrderBy(s => s), result.Groups.Select(x => x.ID).OrderBy(s => s));
        }

        [Fact]
        public void GetNavigationGivesTheSystemUserItsPrefixedModulesWithoutAcls()
        {
            string g = Group(), prefix = "ZENSANIA.\u201d\u2021\u2026What", m = Mod(g, 0, prefix + ".A");
            Mod(g, 256, prefix + ".B");
            Mod(g, 0, "ZENSANIA.C");
            // The system login needs no ACLs: of the modules in g, only the one whose type has the
            // prefix and whose attributes are 0 is listed.
            Assert.Equal(new[] { m }, Service<INavigationService>().GetNavigation("system").Modules.Where(x => x.GroupID == g).Select(x => x.Guid));
        }

        [Fact]
        public void GetNavigationKeepsOnlyGroupsWithAclsWhenTheUserNavigationSettingIsOn()
        {
            // With the setting on, g is kept through its ACL; the sibling under parent, and parent
            // itself, hold no group ACL and are dropped.
            string user = Id(), parent = Group(), g = Acl(user, 1, Group(parent));
            Acl(user, 1, Mod(g));
            Acl(user, 1, Mod(Group(parent)));
            AppSetting setting = new AppSetting { Category = Consts.USER_NAVIGATION_SETTING, Key = Consts.USER_NAVIGATION_SETTING_CODE, Value = Consts.USER_NAVIGATION_SETTING_CODE_VALUE };
            setting.Insert();
            try
            {
                Assert.Equal(new[] { g }, Service<INavigationService>().GetNavigation(user).Groups.Select(x => x.ID));
            }
            finally
            {
                // Deleted in finally so the setting does not outlive this test, even when the
                // assertion fails.
                setting.Delete();
            }
        }
    }
}
