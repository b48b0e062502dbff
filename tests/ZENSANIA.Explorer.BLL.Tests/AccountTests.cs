using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using ZENSANIA.Data.Linq;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>Accounts, their password hashing and transactions.</summary>
    public class AccountTests
    {
        private readonly IAccountService service = Service<IAccountService>();

        private static Account Stored(string login)
        {
            return new DataEntityQuery<Account>().FirstOrDefault(a => a.LoginID == login);
        }

        private static List<string> Roles(string login)
        {
            return new DataEntityQuery<AccountGrouping>().Where(g => g.LoginID == login).Select(g => g.RoleName).ToList();
        }

        private static List<string> Acls(string login)
        {
            return new DataEntityQuery<ACL>().Where(a => a.Privileger == login).Select(a => a.PObject).ToList();
        }

        private string Save(string login, string password, string role, params string[] acls)
        {
            string module = Id();
            new Module { Guid = module, Name = "m", Type = "T" }.Insert();
            service.UpdateAccount(new Account { LoginID = login, Name = "n" }, password, new List<string> { role },
                acls.Concat(new[] { module }).Select(o => new ACL { Privileger = login, PObject = o }).ToList());
            return module;
        }

        [Fact]
        public void UpdateAccountReplacesRolesAndOnlyModuleAclsAndKeepsAnUngivenPassword()
        {
            string login = Id(), role = Id(), other = Id();
            Save(login, "pw", Id(), other);
            string module = Save(login, "pw2", role);
            Assert.Equal(new[] { role }, Roles(login));
            Assert.Equivalent(new[] { module, other }, Acls(login), true);
            Assert.True(service.VerifyPassword(login, "pw2"));
            Account account = Stored(login);
            account.Name = "B";
            service.UpdateAccount(account, "", new List<string>(), new List<ACL>());
            Assert.Equal("B", Stored(login).Name);
            Assert.True(service.VerifyPassword(login, "pw2"));
        }

        [Fact]
        public void UpdateAccountRollsBackWhenAnAclFails()
        {
            string login = Id();
            Assert.Throws<NullReferenceException>(() => service.UpdateAccount(new Account { LoginID = login, Name = "n" }, "pw", new List<string> { Id() }, new List<ACL> { null }));
            Assert.Null(Stored(login));
            Assert.Empty(Roles(login));
        }

        [Fact]
        public void VerifyPasswordTellsRightFromWrongNonAsciiIncludedAndRefusesUnknownLogins()
        {
            string login = Id(), other = Id(), unknown = Id();
            Save(login, "secret", Id());
            Assert.True(service.VerifyPassword(login, "secret"));
            Assert.False(service.VerifyPassword(login, "Secret"));
            Save(other, "密码", Id());
            Assert.False(service.VerifyPassword(other, "口令"));
            Assert.Equal("“" + unknown + "”登录账号不存在", Assert.Throws<SecurityException>(() => service.VerifyPassword(unknown, "secret")).Message);
        }

        [Fact]
        public void OnePasswordIsHashedWithADifferentSaltForEachAccount()
        {
            string first = Id(), second = Id();
            Save(first, "same", Id());
            Save(second, "same", Id());
            Assert.NotEqual(Stored(first).Password, Stored(second).Password);
            Assert.True(service.VerifyPassword(second, "same"));
        }

        [Fact]
        public void UpdatePasswordReplacesThePasswordAndKeepsTheAccount()
        {
            string login = Id();
            Save(login, "old", Id());
            service.UpdatePassword(login, "new");
            Assert.True(service.VerifyPassword(login, "new"));
            Assert.False(service.VerifyPassword(login, "old"));
            Assert.Equal("n", Stored(login).Name);
        }

        [Fact]
        public void GetAccountsReturnsOnlyTheAccountsOfTheRole()
        {
            string role = Id(), member = Id();
            Save(member, "pw", role);
            Save(Id(), "pw", Id());
            Assert.Equal(new[] { member }, service.GetAccounts(role).Select(a => a.LoginID));
        }

        [Fact]
        public void DeleteRemovesTheAccountItsGroupingsAndItsModuleAcls()
        {
            string login = Id(), other = Id();
            Save(login, "pw", Id(), other);
            service.Delete(new Account { LoginID = login });
            Assert.Null(Stored(login));
            Assert.Empty(Roles(login));
            Assert.Equal(new[] { other }, Acls(login));
        }

        [Fact]
        public void DeleteOrganizationRefusesOnesWithAccountsOrChildren()
        {
            string parent = Id(), child = Id(), used = Id();
            new Organization { Guid = parent }.Insert();
            new Organization { Guid = child, ParentID = parent }.Insert();
            new Organization { Guid = used }.Insert();
            new Account { LoginID = Id(), Name = "n", OrganID = used }.Insert();
            Assert.Equal("机构下关联有账户", Assert.Throws<Exception>(() => service.DeleteOrganization(used)).Message);
            Assert.Equal("机构下存在下级机构", Assert.Throws<Exception>(() => service.DeleteOrganization(parent)).Message);
            service.DeleteOrganization(child);
            Assert.Equal(2, new DataEntityQuery<Organization>().Count(o => o.Guid == parent || o.Guid == child || o.Guid == used));
        }
    }
}
