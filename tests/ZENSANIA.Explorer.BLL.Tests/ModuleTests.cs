/*
 * Checks the module, navigation group and desktop item services against the database. Each test
 * builds rows with fixture helpers, calls a service resolved through Service<T>(), then reads the
 * stored rows back with the private query helpers. Those helpers flatten each row into one string,
 * for example an ACL becomes privileger, type and value joined, so a single Assert.Equal compares
 * a whole row set. The database is shared, so each test checks only the rows under the keys it
 * created itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.AccessTests;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>
    /// Modules, navigation groups and desktop items.
    /// </summary>
    public class ModuleTests
    {
        /// <summary>
        /// Reads the module back in a context of its own, so the asserts see the committed row and
        /// not the instance the test passed in. It gives null when no row has the guid.
        /// </summary>
        private static Module Stored(string guid)
        {
            using (DbEntities db = new DbEntities())
                return db.Modules.SingleOrDefault(m => m.Guid == guid);
        }

        /// <summary>
        /// Each ACL on the object becomes privileger, type and value joined together. For example,
        /// privileger y with type 2 and value 3 reads as "y23".
        /// </summary>
        private static string[] AclsOn(string obj)
        {
            return Rows(d => d.ACLs, a => a.PObject == obj, a => a.Privileger + a.PType + a.PValue);
        }

        /// <summary>
        /// Lists the module ids linked to the group through ModuleGroups rows.
        /// </summary>
        private static string[] Members(string group)
        {
            return Rows(d => d.ModuleGroups, x => x.GroupID == group, x => x.ObjectID);
        }

        /// <summary>
        /// Each desktop item of the login becomes its object id followed by its counter. For
        /// example, object a with counter 5 reads as a + "5".
        /// </summary>
        private static string[] Items(string login)
        {
            return Rows(d => d.DesktopItems, i => i.LoginID == login, i => i.PObject + i.Counter);
        }

        [Fact]
        public void InstallModuleStoresANewModuleWithOnlyTheSaAcl()
        {
            // This module has no stored row yet. The expected "M0" shows the name is kept, the
            // sort code 5 is stored as 0 and the url "u" is dropped (null joins as empty). The
            // expected ACL list holds only the sa entry, even though the guid came from Acl("x",
            // ...).
            Module m = new Module { Guid = Acl("x", 1, Id()), Name = "M", Type = "T", SortCode = 5, Url = "u" };
            Service<IModuleService>().InstallModule(m);
            Module s = Stored(m.Guid);
            Assert.Equal("M0", s.Name + s.SortCode + s.Url);
            Assert.Equal(new[] { "sa315" }, AclsOn(m.Guid));
        }

        [Fact]
        public void InstallModuleStoresTheChangesOfAnExistingModule()
        {
            // An existing module keeps its stored sort code and url, giving "N5u", and its
            // existing x ACL, while the changed name is saved.
            Module m = Stored(Acl("x", 1, Mod(Id())));
            m.Name = "N";
            Service<IModuleService>().InstallModule(m);
            Module s = Stored(m.Guid);
            Assert.Equal("N5u", s.Name + s.SortCode + s.Url);
            Assert.Equal(new[] { "x115" }, AclsOn(m.Guid));
        }

        [Fact]
        public void UnstallModuleRemovesItItsAclsAndModuleGroups()
        {
            // Both modules sit in group g, but only m carries ACLs, so other must keep its link to
            // g after m is uninstalled.
            string g = Id(), m = Acl("x", 1, Mod(g)), other = Mod(g);
            // Only the Guid is filled in, so the uninstall has to find its rows by guid alone.
            Service<IModuleService>().UnstallModule(new Module { Guid = m });
            Assert.Null(Stored(m));
            Assert.Empty(AclsOn(m));
            Assert.Equal(new[] { other }, Members(g));
        }

        [Fact]
        public void UpdateModuleStoresItAndReplacesItsAcls()
        {
            Module m = Stored(Acl("x", 1, Mod(Id())));
            m.Name = "N";
            // The passed list replaces the stored ACLs: the x entry is gone and only y23 remains.
            Service<IModuleService>().UpdateModule(m, new List<ACL> { new ACL { Privileger = "y", PType = 2, PObject = m.Guid, PValue = 3 } });
            Assert.Equal("N", Stored(m.Guid).Name);
            Assert.Equal(new[] { "y23" }, AclsOn(m.Guid));
        }

        [Fact]
        public void GetModulesReturnsTheModulesOfTheGroup()
        {
            Guid g = Guid.NewGuid();
            // The group is stored as the upper-case string of the Guid, but GetModules takes the
            // Guid itself. The test expects the service to match that textual form.
            string m = Mod(g.ToString().ToUpper());
            Assert.Equal(new[] { m }, Service<IModuleService>().GetModules(g).Select(x => x.Guid));
        }

        [Fact]
        public void UpdateSortCodeChangesOnlySortCodeAndTime()
        {
            string m = Mod(Id()), other = Mod(Id());
            // Only Guid and SortCode are set here. The expected "M9uT" shows that name, url and
            // type keep their stored values and are not overwritten by the empty fields of this
            // instance.
            Service<IModuleService>().UpdateSortCode(new List<Module> { new Module { Guid = m, SortCode = 9 } });
            Module s = Stored(m);
            Assert.Equal("M9uT", s.Name + s.SortCode + s.Url + s.Type);
            Assert.NotEqual(DateTime.MinValue, s.LMTime);
            // The module left out of the list keeps its sort code 5.
            Assert.Equal(5, Stored(other).SortCode);
        }

        [Fact]
        public void GetDesktopItemsSeedsOnceFromTheUsedModules()
        {
            // The login has no desktop items yet. Of the three modules made here, only used is
            // expected in the first result; the ones made with 16 and 32 are left out.
            string login = Id(), used = Mod(Id()), off16 = Mod(Id(), 16), off32 = Mod(Id(), 32);
            IDesktopService service = Service<IDesktopService>();
            List<string> first = service.GetDesktopItems(login).Select(i => i.PObject).ToList();
            Assert.Equal(new[] { used }, first.Intersect(new[] { used, off16, off32 }));
            // A second call must not seed again. The stored items still match the first list, each
            // once, with counter 0.
            service.GetDesktopItems(login);
            Assert.Equal(first.Select(s => s + 0).OrderBy(s => s), Items(login));
        }

        [Fact]
        public void UpdateDesktopItemCounterIncrementsOnlyThatItem()
        {
            string login = Id(), a = Id(), b = Id();
            // Item a starts at counter 4 and b at the default 0. After one update, a reads a + "5"
            // and b stays b + "0".
            new DesktopItem { LoginID = login, PObject = a, Counter = 4 }.Insert();
            new DesktopItem { LoginID = login, PObject = b }.Insert();
            Service<IDesktopService>().UpdateDesktopItemCounter(login, a);
            Assert.Equal(new[] { a + 5, b + 0 }.OrderBy(s => s), Items(login));
        }

        [Fact]
        public void AddMemberLinksTheModulesToTheGroup()
        {
            string g = Id(), a = Id(), b = Id();
            // Only the group ID is set, and a and b are not created as modules, yet both links are
            // expected to be stored.
            Service<IGroupService>().AddMember(new NavigateGroup { ID = g }, new List<string> { a, b });
            Assert.Equal(new[] { a, b }.OrderBy(s => s), Members(g));
        }

        [Fact]
        public void RemoveMemberUnlinksOnlyTheGivenModulesOfTheGroup()
        {
            string g = Id(), g2 = Id(), a = Mod(g), b = Mod(g);
            // Module a is also linked to g2; removing it from g must leave that link in place.
            new ModuleGroup { GroupID = g2, ObjectID = a }.Insert();
            Service<IGroupService>().RemoveMember(new NavigateGroup { ID = g }, new List<string> { a });
            Assert.Equal(new[] { b }, Members(g));
            Assert.Equal(new[] { a }, Members(g2));
        }

        [Fact]
        public void UpdateGroupSavesTheGroupAndReplacesItsModulesOrNothingWhenItFails()
        {
            string a = Id(), b = Id();
            NavigateGroup g = new NavigateGroup { ID = Id(), Name = "A" };
            IGroupService service = Service<IGroupService>();
            // The first call stores group A with member a. The second renames it to B, swaps the
            // member to b, and must return the same instance.
            service.UpdateGroup(g, new List<string> { a });
            g.Name = "B";
            Assert.Same(g, service.UpdateGroup(g, new List<string> { b }));
            g.Name = "C";
            // A null member list makes the call throw after the name was set to C. The checks
            // below expect name B and member b, so the failed update must leave nothing behind.
            Assert.ThrowsAny<Exception>(() => service.UpdateGroup(g, null));
            Assert.Equal(new[] { "B" }, Rows(d => d.NavigateGroups, x => x.ID == g.ID, x => x.Name));
            Assert.Equal(new[] { b }, Members(g.ID));
        }

        [Fact]
        public void DeleteGroupRemovesItAndItsModules()
        {
            string g = Group(), other = Group(), a = Mod(g);
            // Module a is also linked to the other group, and that link must outlive the deletion.
            new ModuleGroup { GroupID = other, ObjectID = a }.Insert();
            Service<IGroupService>().DeleteGroup(new NavigateGroup { ID = g });
            Assert.Empty(Rows(d => d.NavigateGroups, x => x.ID == g, x => x.ID).Concat(Members(g)));
            Assert.Equal(new[] { a }, Members(other));
        }

        [Fact]
        public void GetSubGroupsReturnsTheChildGroupsOrThoseHavingAllTheGivenBits()
        {
            Guid parent = Guid.NewGuid();
            // Three child groups with bit values 1, 2 and 7 sit under a parent stored as the
            // upper-case Guid string.
            string p = parent.ToString().ToUpper(), a = Group(p, 1), b = Group(p, 2), c = Group(p, 7);
            IGroupService service = Service<IGroupService>();
            Assert.Equal(new[] { a, b, c }.OrderBy(s => s), service.GetSubGroups(parent).Select(x => x.ID).OrderBy(s => s));
            // With bits 3, only c qualifies: 7 & 3 is 3, while 1 & 3 is 1 and 2 & 3 is 2.
            Assert.Equal(new[] { c }, service.GetSubGroups(parent, 3).Select(x => x.ID));
        }
    }
}
