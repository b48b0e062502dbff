using System;
using System.Collections.Generic;
using System.Linq;
using ZENSANIA.Data.Linq;
using ZENSANIA.Data.ORM;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>Magpie: contacts, friends, accounts and crowds.</summary>
    public class MagpieTests
    {
        private readonly IMagpieService service = Service<IMagpieService>();

        private static List<T> Rows<T>(Func<T, bool> where) where T : DataEntity, new()
        {
            return new DataEntityQuery<T>().Where(where).ToList();
        }

        private static List<string> Members(string crowd)
        {
            return Rows<AccountCrowd>(m => m.CrowdID == crowd).Select(m => m.LoginID).ToList();
        }

        private string NewCrowd(string master, params string[] members)
        {
            string crowd = Id();
            service.UpdateCrowd(new Crowd { ID = crowd, Name = crowd, Master = master });
            service.CrowdAdd(crowd, members.ToList());
            return crowd;
        }

        private bool Befriend(string login, string friend, string group = "G")
        {
            return service.AddFriend(new Friend { LoginID = login, FriendID = friend, GroupID = group });
        }

        private static void Refused(string message, Action action)
        {
            Assert.Contains(message, Assert.Throws<BusinessTipException>(action).Message);
        }

        [Fact]
        public void GetContactGroupsFriendsAndListsTheUsersCrowds()
        {
            string user = Id(), organ = Id(), group = Id(), kept = Id(), moved = Id(), other = Id(), empty = Guid.Empty.ToString().ToUpper();
            new Organization { Guid = organ }.Insert();
            service.CreateAccount(new Account { LoginID = user, Name = "u" }, "pw");
            service.SaveFriendGroup(new FriendGroup { LoginID = user, GroupID = group, Name = "g" });
            Befriend(user, kept, group);
            Befriend(user, moved);
            string mine = NewCrowd(user), joined = NewCrowd(other, user);
            NewCrowd(other);
            ContactResult contact = service.GetContact(user);
            Assert.Contains(contact.Organizations, o => o.Guid == organ);
            Assert.Contains(contact.Accounts, a => a.LoginID == user && a.LineState == 6 && a.Password == null);
            Assert.Equivalent(new[] { kept + group, moved + empty }, contact.Friends.Select(f => f.FriendID + f.GroupID), true);
            Assert.Equal(new[] { empty + "我的好友", group + "g" }, contact.FriendGroups.Select(g => g.GroupID + g.Name));
            Assert.Equivalent(new[] { mine, joined }, contact.Crowds.Select(c => c.ID), true);
            Assert.Equivalent(new[] { joined + other, joined + user, mine + user }, contact.AccountCrowds.Select(m => m.CrowdID + m.LoginID), true);
        }

        [Fact]
        public void SaveFriendGroupInsertsRenamesAndRefusesDuplicates()
        {
            string user = Id(), group = Id();
            service.SaveFriendGroup(new FriendGroup { LoginID = user, GroupID = group, Name = "a" });
            service.SaveFriendGroup(new FriendGroup { LoginID = user, GroupID = group, Name = "b" });
            Refused("[b]已经存在", () => service.SaveFriendGroup(new FriendGroup { LoginID = user, GroupID = Id(), Name = "b" }));
            Assert.Equal(new[] { "b" }, Rows<FriendGroup>(g => g.LoginID == user).Select(g => g.Name));
        }

        [Fact]
        public void AddFriendAddsAFriendOnlyOnce()
        {
            string user = Id(), friend = Id();
            Assert.True(Befriend(user, friend));
            Assert.False(Befriend(user, friend));
            Assert.Single(Rows<Friend>(f => f.LoginID == user));
        }

        [Fact]
        public void DeleteFriendRemovesTheFriendshipInBothDirections()
        {
            string a = Id(), b = Id(), c = Id();
            Befriend(a, b);
            Befriend(b, a);
            Befriend(a, c);
            service.DeleteFriend(new Friend { LoginID = a, FriendID = b });
            Assert.Equal(new[] { c }, Rows<Friend>(f => f.LoginID == a || f.LoginID == b).Select(f => f.FriendID));
        }

        [Fact]
        public void CreateAccountStoresAVerifiablePasswordAndRefusesADuplicate()
        {
            string login = Id();
            service.CreateAccount(new Account { LoginID = login, Name = "n" }, "pw");
            Assert.True(Service<IAccountService>().VerifyPassword(login, "pw"));
            Refused("[" + login + "]已经存在", () => service.CreateAccount(new Account { LoginID = login, Name = "x" }, "pw"));
            Assert.Equal(new[] { "n" }, Rows<Account>(a => a.LoginID == login).Select(a => a.Name));
        }

        [Fact]
        public void UpdateAccountChangesOnlyTheListedMembers()
        {
            string login = Id(), other = Id();
            service.CreateAccount(new Account { LoginID = login, Name = "a", OrganID = "o" }, "pw");
            service.CreateAccount(new Account { LoginID = other, Name = "a" }, "pw");
            service.UpdateAccount(new Account { LoginID = login, Name = "b", Mail = "m" });
            Account stored = Rows<Account>(a => a.LoginID == login).Single();
            Assert.Equal("b m o", stored.Name + " " + stored.Mail + " " + stored.OrganID);
            Assert.NotNull(stored.Password);
            Assert.Equal("a", Rows<Account>(a => a.LoginID == other).Single().Name);
        }

        [Fact]
        public void UpdateCrowdCreatesACrowdWithItsMasterAsMemberAndRenamesIt()
        {
            string master = Id(), crowd = NewCrowd(master);
            service.UpdateCrowd(new Crowd { ID = crowd, Name = "b", Master = master });
            Assert.Equal(new[] { "b" }, Rows<Crowd>(c => c.ID == crowd).Select(c => c.Name));
            Assert.Equal(new[] { master }, Members(crowd));
        }

        [Fact]
        public void UpdateCrowdRefusesANameTheMasterAlreadyUses()
        {
            string master = Id(), first = NewCrowd(master), second = NewCrowd(master), message = "[" + first + "]已经存在";
            Refused(message, () => service.UpdateCrowd(new Crowd { ID = Id(), Name = first, Master = master }));
            Refused(message, () => service.UpdateCrowd(new Crowd { ID = second, Name = first, Master = master }));
            Assert.Equivalent(new[] { first, second }, Rows<Crowd>(c => c.Master == master).Select(c => c.Name), true);
        }

        [Fact]
        public void CrowdAddRefusesAnUnknownCrowdAndAddsEachMemberOnce()
        {
            string master = Id(), member = Id(), crowd = NewCrowd(master, member, master, "", member);
            Refused("没有找到", () => service.CrowdAdd(Id(), new List<string> { member }));
            Assert.Equivalent(new[] { master, member }, Members(crowd), true);
        }

        [Fact]
        public void CrowdDismissIsLeftToTheMasterAndRemovesTheMembers()
        {
            string master = Id(), member = Id(), crowd = NewCrowd(master, member);
            Refused("不是小组的创建者", () => service.CrowdDismiss(crowd, member));
            service.CrowdDismiss(crowd, master);
            Assert.Empty(Rows<Crowd>(c => c.ID == crowd));
            Assert.Empty(Members(crowd));
        }

        [Fact]
        public void CrowdExitLetsAMemberLeaveButNotTheMaster()
        {
            string master = Id(), member = Id(), crowd = NewCrowd(master, member);
            Refused("创建者不能退出", () => service.CrowdExit(crowd, master));
            service.CrowdExit(crowd, member);
            Assert.Equal(new[] { master }, Members(crowd));
        }

        [Fact]
        public void SeachCrowdsFindsCrowdsByPartOfTheirName()
        {
            string crowd = NewCrowd(Id());
            Assert.Equal(new[] { crowd }, service.SeachCrowds(crowd.Substring(1, 30)).Select(c => c.ID));
        }

        [Fact]
        public void SeachFriendsFindsAccountsByPartOfTheirNameOrLoginWhileOneHasNoName()
        {
            string login = Id(), name = Id(), nameless = Id();
            service.CreateAccount(new Account { LoginID = nameless }, "pw");
            service.CreateAccount(new Account { LoginID = login, Name = name }, "pw");
            Assert.Equal(new[] { login }, service.SeachFriends(name.Substring(1, 30)));
            Assert.Equal(new[] { login }, service.SeachFriends(login.Substring(1, 30)));
            Assert.Equal(new[] { nameless }, service.SeachFriends(nameless.Substring(1, 30)));
        }
    }
}
