/*
 * Manages metadata records and their version-tag history in the database through a check-out and
 * check-in cycle. Each operation opens its own DbEntities context and transaction, changes the
 * Metadatas and MetaVersionTags tables together, and commits. Creation and check-out set Status to
 * 1 and record the login. Check-in and undo set Status to 0 and clear the login. Check-out adds a
 * tag row one version higher, check-in rewrites the newest tag's text, and undo deletes that
 * newest tag.
 */
using System;
using System.Linq;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.ORM;
using ZENSANIA.Data.Linq;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// Implements IMetaDataService. Each method is independent and keeps no state between calls.
    /// </summary>
    [ZENSANIA.Services.ServiceBindAttribute(typeof(IMetaDataService))]
    public class MetaDataService : IMetaDataService
    {
        #region IMetaDataService 成员

        public void DeleteMetaData(Metadata meta)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction tran = db.CreateTransaction())
                {
                    // Both deletes match on MetaID inside one transaction, so the record and all
                    // of its version tags go together.
                    db.Metadatas.Delete(p => p.MetaID == meta.MetaID);
                    db.MetaVersionTags.Delete(p => p.MetaID == meta.MetaID);
                    tran.Commit();
                }
            }
        }

        public void NewMetaData(Metadata meta, string LoginID)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction tran = db.CreateTransaction())
                {
                    meta.Status = 1;
                    meta.LoginID = LoginID;
                    meta.LMtime = meta.FCTime = ZENSANIA.Environment.NowTime;
                    meta.Version = 1;
                    // Tag IDs are upper-cased GUID strings, the same format used in CheckOut and
                    // UpdateEnumObject.
                    MetaVersionTag metaTag = new MetaVersionTag { MetaID = meta.MetaID, ID = Guid.NewGuid().ToString().ToUpper(), Version = meta.Version };
                    metaTag.Tag = "首次新建元数据";
                    metaTag.FCTime = metaTag.LMtime = meta.FCTime;
                    metaTag.LoginID = meta.LoginID;
                    db.Metadatas.Insert(meta);
                    db.MetaVersionTags.Insert(metaTag);
                    tran.Commit();
                }
            }
        }

        public void UpdateMetaData(Metadata meta, string LoginID)
        {

        }

        public void CheckIn(Metadata meta, string LoginID, string Tags)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction tran = db.CreateTransaction())
                {
                    meta.Status = 0;
                    meta.LoginID = string.Empty;
                    // Picks the tag with the highest Version for this MetaID. That is the row
                    // CheckOut inserted.
                    var metaTag = db.MetaVersionTags.Where(p => p.MetaID == meta.MetaID).OrderByDescending(p => p.Version).FirstOrDefault();
                    // Writes meta.Version as the caller supplies it. The caller's object must
                    // already hold the checked-out version number.
                    db.Metadatas.Update(p => new Metadata { Version = meta.Version, LoginID = meta.LoginID, Status = meta.Status }, p => p.MetaID == meta.MetaID);
                    // Only LMtime and Tag change on the newest tag. FCTime and Version keep the
                    // values set at check-out.
                    db.MetaVersionTags.Update(p => new MetaVersionTag { LMtime = ZENSANIA.Environment.NowTime, Tag = Tags }, p => p.ID == metaTag.ID);
                    tran.Commit();
                }
            }
        }

        public void CheckOut(Metadata meta, string LoginID, string Tags)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction tran = db.CreateTransaction())
                {
                    meta.Status = 1;
                    meta.LoginID = LoginID;
                    MetaVersionTag metaTag = new MetaVersionTag();
                    metaTag.MetaID = meta.MetaID;
                    metaTag.ID = Guid.NewGuid().ToString().ToUpper();
                    // The new tag and the stored record both become meta.Version + 1, for example
                    // 3 becomes 4. The caller's meta.Version itself is not incremented.
                    metaTag.Version = meta.Version + 1;
                    metaTag.FCTime = metaTag.LMtime = ZENSANIA.Environment.NowTime;
                    metaTag.LoginID = meta.LoginID;
                    metaTag.Tag = Tags;
                    db.Metadatas.Update(p => new Metadata { Version = meta.Version + 1, LoginID = LoginID, Status = meta.Status }, p => p.MetaID == meta.MetaID);
                    db.MetaVersionTags.Insert(metaTag);
                    tran.Commit();
                }
            }
        }

        public void CheckUndo(Metadata meta, string LoginID)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction tran = db.CreateTransaction())
                {
                    meta.Status = 0;
                    meta.LoginID = string.Empty;
                    MetaVersionTag metaTag = db.MetaVersionTags.Where(p => p.MetaID == meta.MetaID).OrderByDescending(p => p.Version).Select(p => new MetaVersionTag { ID = p.ID }).FirstOrDefault();
                    // Stores meta.Version - 1, for example 4 goes back to 3. This reverses the
                    // increment made by CheckOut.
                    db.Metadatas.Update(p => new Metadata { Version = meta.Version - 1, LoginID = meta.LoginID, Status = meta.Status }, p => p.MetaID == meta.MetaID);
                    db.MetaVersionTags.Delete(p => p.ID == metaTag.ID);
                    tran.Commit();
                }
            }
        }

        public bool SpaceCanDelete(MetaSpace space)
        {
            using (DbEntities db = new DbEntities())
            {
                // Any child space stops the check. The method reports this by throwing
                // BusinessTipException, not by returning false, so true is the only value it
                // returns.
                var b = db.MetaSpaces.Where(p => p.ParentID == space.SpaceID).FirstOrDefault();
                if (b != null)
                    throw new BusinessTipException("当前空间包含子元素");
                var m = db.Metadatas.Where(p => p.SpaceID == space.SpaceID).FirstOrDefault();
                if (m != null)
                    throw new BusinessTipException("当前空间包含元数据");
            }
            return true;
        }

        public void UpdateEnumObject(EnumObject enumObject, string LoginID)
        {
            using (DbEntities db = new DbEntities())
            {
                using (DbTransaction tran = db.CreateTransaction())
                {
                    // Replace-all update: the enum row and all of its sub-items are deleted and
                    // then inserted again from enumObject. An empty Items collection leaves the
                    // enum with no sub-items.
                    db.EnumObjects.Delete(p => p.MetaID == enumObject.MetaID);
                    db.EnumObjects.Insert(enumObject);
                    db.EnumSubItems.Delete(p => p.MetaID == enumObject.MetaID);
                    foreach (EnumSubItem item in enumObject.Items)
                    {
                        // Every sub-item gets a fresh ID on each save, so sub-item IDs do not stay
                        // the same across updates.
                        item.ID = Guid.NewGuid().ToString().ToUpper();
                        item.MetaID = enumObject.MetaID;
                        db.EnumSubItems.Insert(item);
                    }
                    // Copies Name and Caption onto the owning Metadata row and refreshes its
                    // LMtime, which keeps the record in step with the enum.
                    db.Metadatas.Update(p => new Metadata { Name = enumObject.Name, Caption = enumObject.Caption, LMtime = ZENSANIA.Environment.NowTime }, p => p.MetaID == enumObject.MetaID);
                    tran.Commit();
                }
            }
        }
        #endregion
    }
}
