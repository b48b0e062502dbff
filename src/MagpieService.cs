/*
 * Serves a contacts and groups backend built on accounts, friends, friend groups, crowds and crowd
 * memberships. Each public method opens its own DbEntities context, does its reads and writes, and
 * disposes the context before returning. GetContact builds everything one login needs into a
 * single ContactResult, and the other methods each change one kind of record. Writes that touch
 * several rows (crowd creation and update, adding members, dismissal, removing a friend) run in a
 * DbTransaction that commits as the last step, so a thrown BusinessTipException skips the commit.
 * Rule violations surface as BusinessTipException messages, except in AddFriend, which returns
 * false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ZENSANIA.Data;
using ZENSANIA.Data.Linq;
using ZENSANIA.Data.ORM;
using ZENSANIA.Data.Access;
using ZENSANIA.Services;
using ZENSANIA.Explorer;
using ZENSANIA.Explorer.Entities;

namespace ZENSANIA.Explorer.BLL
{
    [ServiceBind(typeof(IMagpieService))]
    public class MagpieService : IMagpieService
    {
        /// <summary>
        /// Loads every organization and every account, but only the friends, friend groups, crowds
        /// and memberships tied to loginID. Friends are then re-grouped in memory before the result
        /// is returned.
        /// </summary>
        public ContactResult GetContact(string loginID)
        {
            ContactResult result = new ContactResult();
            DbEntities db = new DbEntities();
            try
            {
                result.Organizations = db.Organizations.ToList();
                // Only the listed columns are copied, so fields such as Password and Avatar stay
                // at their defaults in the result, and LineState is set to 6 on every account.
                result.Accounts = db.Accounts.Select(p => new Account
                {
                    LoginID = p.LoginID,
                    Name = p.Name,
                    Attributes = p.Attributes,
                    LoginCount = p.LoginCount,
                    Description = p.Description,
                    OriginalID = p.OriginalID,
                    Certificate = p.Certificate,
                    OrganID = p.OrganID,
                    OrganName = p.OrganName,
                    Leader = p.Leader,
                    Sex = p.Sex,
                    Birthday = p.Birthday,
                    Address = p.Address,
                    Phone = p.Phone,
                    Mail = p.Mail,
                    LineState = 6
                }).ToList();
                result.Friends = db.Friends.Where(p => p.LoginID == loginID).ToList();
                result.FriendGroups = db.FriendGroups.Where(p => p.LoginID == loginID).ToList();
                // Friends whose GroupID matches none of the user's groups are picked out. Both
                // sides are upper-cased, so the match ignores case, and GroupID must be non-null
                // on each friend and group.
                List<Friend> friends = result.Friends.Where(p => !result.FriendGroups.Select(g => g.GroupID.ToUpper()).Contains(p.GroupID.ToUpper())).ToList();
                foreach (Friend friend in friends)
                {
                    // friends holds the same objects as result.Friends, so this reassignment shows
                    // up in the returned list. It moves orphaned friends into the default group
                    // built below.
                    friend.GroupID = Guid.Empty.ToString().ToUpper();
                }
                //默认输入"我的好友"分组
                FriendGroup friendGroup = new FriendGroup();
                // The ID matches the value assigned to orphaned friends above, which links them to
                // this group.
                friendGroup.GroupID = Guid.Empty.ToString().ToUpper();
                friendGroup.Name = "我的好友";
                friendGroup.LoginID = loginID;
                friendGroup.LmTime = ZENSANIA.Environment.NowTime;
                // The default group is placed first and exists only in the result; nothing here
                // saves it to the database.
                result.FriendGroups.Insert(0, friendGroup);

                // A crowd is included when the user is its Master or has an AccountCrowds row for
                // it.
                result.Crowds = db.Crowds
                    .Where(p => p.Master == loginID || db.AccountCrowds
                            .Where(t => t.LoginID == loginID).Select(t => t.CrowdID).Contains(p.ID)).ToList();
                // Returns every member row of those crowds, not only the user's own, so the caller
                // can list the members of each crowd.
                result.AccountCrowds = db.AccountCrowds
                    .Where(p => db.Crowds
                            .Where(c => c.Master == loginID || db.AccountCrowds
                                    .Where(t => t.LoginID == loginID).Select(t => t.CrowdID).Contains(c.ID))
                            .Select(c => c.ID).Contains(p.CrowdID)).ToList();
            }
            finally
            {
                // The finally block disposes the context even when one of the queries throws.
                if (db != null) db.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Names must be unique among one login's groups. The first query skips the group's own
        /// GroupID, so saving a group with its current name passes. Renaming G1 to a name already
        /// used by G2 throws.
        /// </summary>
        public void SaveFriendGroup(FriendGroup friendGroup)
        {
            using (DbEntities db = new DbEntities())
            {
                FriendGroup oldEntity = db.FriendGroups.Where(p =>
                        p.LoginID == friendGroup.LoginID && p.GroupID != friendGroup.GroupID &&
                        p.Name == friendGroup.Name).FirstOrDefault();
                if (oldEntity != null)
                    throw new BusinessTipException(string.Format("群组名称[{0}]已经存在，请使用其他名字！",
                        friendGroup.Name));
                // An existing row for the same LoginID and GroupID means update; otherwise the
                // group is inserted. Both calls go through the entity itself, not through db.
                oldEntity = db.FriendGroups.Where(p =>
                        p.LoginID == friendGroup.LoginID && p.GroupID == friendGroup.GroupID).FirstOrDefault();
                if (oldEntity != null)
                {
                    friendGroup.Update();
                }
                else
                {
                    friendGroup.Insert();
                }
            }
        }

        /// <summary>
        /// Returns true only when a new row was inserted and false when the pair already exists.
        /// The row records one direction only, LoginID to FriendID.
        /// </summary>
        public bool AddFriend(Friend friend)
        {
            bool result = false;
            using (DbEntities db = new DbEntities())
            {
                Friend oldEntity = db.Friends.Where(p =>
                        p.LoginID == friend.LoginID && p.FriendID == friend.FriendID).FirstOrDefault();
                if (oldEntity == null)
                {
                    friend.LmTime = ZENSANIA.Environment.NowTime;
                    friend.Insert();
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes both directions of the pair in one transaction, so removing a friend from either
        /// side removes both rows together.
        /// </summary>
        public void DeleteFriend(Friend friend)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    db.Friends.Delete(p => p.LoginID == friend.LoginID && p.FriendID == friend.FriendID);
                    db.Friends.Delete(p => p.LoginID == friend.FriendID && p.FriendID == friend.LoginID);
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// LoginID must be unused. The password is stored only after passing through the configured
        /// provider's Encrypt, and the value on account.Password is overwritten.
        /// </summary>
        public void CreateAccount(Account account, string password)
        {
            using (DbEntities db = new DbEntities())
            {
                Account oldEntity = db.Accounts.Where(p => p.LoginID == account.LoginID).FirstOrDefault();
                if (oldEntity != null) throw new BusinessTipException(string.Format("要创建的用户[{0}]已经存在，请使用其他用户名！",
                        account.LoginID));
                account.Password = PasswordProviding.PasswordProviderLocator.GetInstance().PasswordProvider.Encrypt(password);
                db.Accounts.Insert(account);
            }
        }

        /// <summary>
        /// Updates only these eight fields on the row whose LoginID matches. LoginID, Password,
        /// OrganID and the other columns keep their stored values.
        /// </summary>
        public void UpdateAccount(Account account)
        {
            using (DbEntities db = new DbEntities())
            {
                db.Accounts.
                    Update(p => new Account
                    {
                        Name = account.Name,
                        Description = account.Description,
                        Sex = account.Sex,
                        Birthday = account.Birthday,
                        Address = account.Address,
                        Mail = account.Mail,
                        Phone = account.Phone,
                        Avatar = account.Avatar
                    }, p => p.LoginID == account.LoginID);
            }
        }

        /// <summary>
        /// An unknown crowd ID means create; a known one means update. A crowd name must be unique
        /// per Master in both paths.
        /// </summary>
        public void UpdateCrowd(Crowd crowd)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    //是否已经创建
                    Crowd oldEntity = db.Crowds.Where(p => p.ID == crowd.ID).FirstOrDefault();
                    if (oldEntity == null)
                    {
                        oldEntity = db.Crowds.Where(p => p.Master == crowd.Master && p.Name == crowd.Name).FirstOrDefault();
                        if (oldEntity != null)
                            throw new BusinessTipException(string.Format("业务小组名称[{0}]已经存在，请使用其他名字！",
                                crowd.Name));
                        // On creation the creation time is stamped, and the master is enrolled as
                        // the first member in the same transaction.
                        crowd.FcTime = ZENSANIA.Environment.NowTime;
                        db.Crowds.Insert(crowd);
                        AccountCrowd accountCrowd = new AccountCrowd();
                        // The new membership ID is an upper-cased GUID, matching the upper-case
                        // IDs used elsewhere in this class.
                        accountCrowd.ID = Guid.NewGuid().ToString().ToUpper();
                        accountCrowd.LoginID = crowd.Master;
                        accountCrowd.CrowdID = crowd.ID;
                        accountCrowd.LmTime = ZENSANIA.Environment.NowTime;
                        db.AccountCrowds.Insert(accountCrowd);
                    }
                    else
                    {
                        //检查是否有重名
                        int count = db.Crowds
                            .Where(p => p.Master == crowd.Master && p.ID != crowd.ID && p.Name == crowd.Name).Count();
                        if (count > 0)
                            throw new BusinessTipException(string.Format("业务小组名称[{0}]已经存在，请使用其他名字！",
                                crowd.Name));
                        crowd.Update();
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Throws if the crowd does not exist. Null or empty login IDs are skipped, and so are
        /// logins that already have a membership, so repeating a call adds nothing new.
        /// </summary>
        public void CrowdAdd(string crowdID, List<string> loginIDs)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    Crowd crowd = db.Crowds.Where(p => p.ID == crowdID).FirstOrDefault();
                    if (crowd == null)
                        throw new BusinessTipException("要加入业务小组没有找到！");
                    foreach (string item in loginIDs)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            int count = db.AccountCrowds
                                .Where(p => p.CrowdID == crowdID && p.LoginID == item).Count();
                            if (count == 0)
                            {
                                AccountCrowd accountCrowd = new AccountCrowd();
                                accountCrowd.ID = Guid.NewGuid().ToString().ToUpper();
                                accountCrowd.LoginID = item;
                                accountCrowd.CrowdID = crowdID;
                                accountCrowd.LmTime = ZENSANIA.Environment.NowTime;
                                db.AccountCrowds.Insert(accountCrowd);
                            }
                        }
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Only the master may dismiss a crowd, and the name is compared without regard to case.
        /// The crowd row and all of its memberships are deleted together. An unknown crowdID
        /// commits without changing anything.
        /// </summary>
        public void CrowdDismiss(string crowdID, string loginID)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction trans = db.CreateTransaction())
                {
                    Crowd entity = db.Crowds.Where(p => p.ID == crowdID).FirstOrDefault();
                    if (entity != null)
                    {
                        if (string.Compare(entity.Master, loginID, true) == 0)
                        {
                            db.Crowds.Delete(p => p.ID == crowdID);
                            db.AccountCrowds.Delete(p => p.CrowdID == crowdID);
                        }
                        else
                        {
                            throw new BusinessTipException("您不是小组的创建者，不能删除小组！");
                        }
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// The master cannot leave; only a non-master's membership row is removed. An unknown
        /// crowdID does nothing, and with a single delete there is no transaction here.
        /// </summary>
        public void CrowdExit(string crowdID, string loginID)
        {
            using (DbEntities db = new DbEntities())
            {
                Crowd crowd = db.Crowds.Where(p => p.ID == crowdID).FirstOrDefault();
                if (crowd != null)
                {
                    if (string.Compare(crowd.Master, loginID, true) == 0)
                    {
                        throw new BusinessTipException("创建者不能退出小组，您可以删除该小组！");
                    }
                    db.AccountCrowds.Delete(p => p.CrowdID == crowdID && p.LoginID == loginID);
                }
            }
        }

        /// <summary>
        /// Returns crowds whose Name contains key as a substring.
        /// </summary>
        public List<Crowd> SeachCrowds(string key)
        {
            List<Crowd> result = null;
            using (DbEntities db = new DbEntities())
            {
                result = db.Crowds.Where(p => p.Name.Contains(key)).ToList();
            }
            return result;
        }

        /// <summary>
        /// Matches key against either Name or LoginID, but returns only the matching LoginIDs.
        /// </summary>
        public List<string> SeachFriends(string key)
        {
            List<string> result = null;
            using (DbEntities db = new DbEntities())
            {
                result = db.Accounts.Where(p => p.Name.Contains(key) || p.LoginID.Contains(key))
                    .Select(p => p.LoginID).ToList();
            }
            return result;
        }
    }
}
