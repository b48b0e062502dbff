/*
 * Defines the contact-book entities as ORM DataEntity subclasses: organizations, accounts,
 * friends, friend groups, crowds and crowd memberships, plus ContactResult, a plain class that
 * bundles one list of each. The properties marked [Key] form each table's key. FriendGroup has a
 * two-part key of LoginID and GroupID, while Friend and AccountCrowd mark no key at all.
 */
using System;
using System.Collections.Generic;
using ZENSANIA.Data.ORM;

namespace ZENSANIA.Explorer.Entities
{
    /// <summary>
    /// 机构
    /// </summary>
    public class Organization : DataEntity
    {
        [Key] public string Guid { get; set; }
        public string Name { get; set; }
        public string ParentID { get; set; }
    }

    /// <summary>
    /// 账户
    /// </summary>
    public class Account : DataEntity
    {
        [Key] public string LoginID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The password is held as bytes, the type that IPasswordProvider produces and checks.
        /// </summary>
        public byte[] Password { get; set; }
        public int Attributes { get; set; }
        public int LoginCount { get; set; }
        public string Description { get; set; }
        public string OriginalID { get; set; }
        public string Certificate { get; set; }
        /// <summary>
        /// The organization is carried both as an ID and as a name.
        /// </summary>
        public string OrganID { get; set; }
        public string OrganName { get; set; }
        public string Leader { get; set; }
        public string Sex { get; set; }
        public DateTime Birthday { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Mail { get; set; }
        public byte[] Avatar { get; set; }
        public int LineState { get; set; }
    }

    /// <summary>
    /// 好友
    /// </summary>
    public class Friend : DataEntity
    {
        public string LoginID { get; set; }
        public string FriendID { get; set; }
        /// <summary>
        /// GroupID is a string, the same type as FriendGroup.GroupID, which is half of that
        /// entity's key.
        /// </summary>
        public string GroupID { get; set; }
        public DateTime LmTime { get; set; }
    }

    /// <summary>
    /// 好友分组
    /// </summary>
    public class FriendGroup : DataEntity
    {
        [Key] public string LoginID { get; set; }
        [Key] public string GroupID { get; set; }
        public string Name { get; set; }
        public DateTime LmTime { get; set; }
    }

    /// <summary>
    /// 业务小组
    /// </summary>
    public class Crowd : DataEntity
    {
        [Key] public string ID { get; set; }
        public string Name { get; set; }
        public string Master { get; set; }
        public DateTime FcTime { get; set; }
    }

    /// <summary>
    /// 业务小组成员
    /// </summary>
    public class AccountCrowd : DataEntity
    {
        public string ID { get; set; }
        public string LoginID { get; set; }
        /// <summary>
        /// CrowdID has the type of Crowd.ID, and LoginID the type of Account.LoginID.
        /// </summary>
        public string CrowdID { get; set; }
        public DateTime LmTime { get; set; }
    }

    /// <summary>
    /// 通讯录
    /// </summary>
    public class ContactResult
    {
        public List<Organization> Organizations { get; set; }
        public List<Account> Accounts { get; set; }
        public List<Friend> Friends { get; set; }
        public List<FriendGroup> FriendGroups { get; set; }
        public List<Crowd> Crowds { get; set; }
        public List<AccountCrowd> AccountCrowds { get; set; }
    }
}
