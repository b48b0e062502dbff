using System;
using System.Linq;
using ZENSANIA.Explorer.Entities;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>
    /// Metadata versions, spaces and enums; report metadata and report management.
    /// </summary>
    public class MetadataTests
    {
        private static readonly DateTime Changed = new DateTime(2020, 1, 2);
        private static IMetaDataService Metas => Service<IMetaDataService>();
        private static IReportService Reports => Service<IReportService>();
        private static IReportManageService Manage => Service<IReportManageService>();

        private static Metadata NewMeta()
        {
            Metadata meta = new Metadata { MetaID = Id(), SpaceID = Id(), Name = "n" };
            Metas.NewMetaData(meta, "alice");
            return meta;
        }

        private static Metadata WithTwoTags()
        {
            Metadata meta = NewMeta();
            new MetaVersionTag { ID = Id(), MetaID = meta.MetaID, Version = 2, Tag = "t" }.Insert();
            meta.Version = 2;
            return meta;
        }

        private static string Rows(string id)
        {
            using (DbEntities db = new DbEntities())
                return string.Join(",", db.Metadatas.Where(m => m.MetaID == id).Select(m => m.Version + " " + m.Status + " " + m.Name + m.Caption + "@" + m.LoginID))
                    + "|" + string.Join(",", db.MetaVersionTags.Where(t => t.MetaID == id).OrderBy(t => t.Version).Select(t => t.Version + " " + t.Tag));
        }

        private static string Refusal(string space) => Assert.Throws<BusinessTipException>(() => Metas.SpaceCanDelete(new MetaSpace { SpaceID = space })).Message;

        private static Report StoredReport()
        {
            Report report = new Report { Guid = Id(), Name = Id(), Metadata = "<m/>", LMTime = Changed };
            report.Insert();
            return report;
        }

        private static Report NewReport()
        {
            Report report = new Report { Guid = Id(), Name = "r", Module = true, Metadata = "<m/>", LMTime = Changed };
            Manage.UpdateReport(report);
            new ModuleGroup { GroupID = Id(), ObjectID = report.Guid }.Insert();
            return report;
        }

        private static string ReportRows(string id)
        {
            using (DbEntities db = new DbEntities())
                return string.Join(",", db.Reports.Where(r => r.Guid == id).Select(r => r.Name)) + "|" + string.Join(",", db.Modules.Where(m => m.Guid == id).Select(m => m.Name + " " + m.Attributes))
                    + "|" + string.Join(",", db.ACLs.Where(a => a.PObject == id).Select(a => a.Privileger + " " + a.PType + " " + a.PValue)) + "|" + db.ModuleGroups.Count(g => g.ObjectID == id);
        }

        [Fact]
        public void NewMetaDataStoresVersionOneCheckedOutWithAFirstTag()
        {
            Assert.Equal("1 1 n@alice|1 首次新建元数据", Rows(NewMeta().MetaID));
        }

        [Fact]
        public void CheckOutRaisesTheVersionAndTagsTheNewVersion()
        {
            Metadata meta = NewMeta();
            Metas.CheckOut(meta, "bob", "t");
            Assert.Equal("2 1 n@bob|1 首次新建元数据,2 t", Rows(meta.MetaID));
        }

        [Fact]
        public void CheckInChecksInReleasesTheOwnerAndReplacesTheLatestTagText()
        {
            Metadata meta = WithTwoTags();
            Metas.CheckIn(meta, "bob", "done");
            Assert.Equal("2 0 n@|1 首次新建元数据,2 done", Rows(meta.MetaID));
        }

        [Fact]
        public void CheckUndoLowersTheVersionReleasesTheOwnerAndRemovesTheLatestTag()
        {
            Metadata meta = WithTwoTags();
            Metas.CheckUndo(meta, "bob");
            Assert.Equal("1 0 n@|1 首次新建元数据", Rows(meta.MetaID));
        }

        [Fact]
        public void DeleteMetaDataRemovesTheMetadataAndItsTags()
        {
            Metadata meta = NewMeta();
            Metas.DeleteMetaData(meta);
            Assert.Equal("|", Rows(meta.MetaID));
        }

        [Fact]
        public void SpaceCanDeleteAllowsOnlyASpaceWithoutChildSpacesOrMetadata()
        {
            Assert.True(Metas.SpaceCanDelete(new MetaSpace { SpaceID = Id() }));
            string parent = Id(), full = NewMeta().SpaceID;
            new MetaSpace { SpaceID = Id(), ParentID = parent }.Insert();
            Assert.Equal("当前空间包含子元素", Refusal(parent));
            Assert.Equal("当前空间包含元数据", Refusal(full));
        }

        [Fact]
        public void UpdateEnumObjectReplacesObjectAndItemsAndRenamesTheMetadata()
        {
            string id = NewMeta().MetaID;
            Metas.UpdateEnumObject(new EnumObject { MetaID = id, Name = "a", Items = new[] { new EnumSubItem(), new EnumSubItem() }.ToList() }, "bob");
            Metas.UpdateEnumObject(new EnumObject { MetaID = id, Name = "b", Caption = "B", Items = new[] { new EnumSubItem() }.ToList() }, "bob");
            using (DbEntities db = new DbEntities())
                Assert.Equal("b B 1", db.EnumObjects.Where(e => e.MetaID == id).Select(e => e.Name + " " + e.Caption).Single() + " " + db.EnumSubItems.Count(i => i.MetaID == id));
            Assert.StartsWith("1 1 bB@alice|", Rows(id));
        }

        [Fact]
        public void GetMetadataReturnsTheMetadataByIdOrName()
        {
            Report report = StoredReport();
            Assert.Equal("<m/>", Reports.GetMetadata(new Guid(report.Guid)));
            Assert.Equal("<m/>", Reports.GetMetadata(report.Name));
            Assert.Equal("", Reports.GetMetadata(Guid.NewGuid()) + Reports.GetMetadata(Id()));
        }

        [Fact]
        public void GetMetadataSinceATimeNeedsALaterChange()
        {
            Report report = StoredReport();
            Assert.Equal("<m/>", Reports.GetMetadata(new Guid(report.Guid), Changed.AddSeconds(-1)));
            Assert.Equal("", Reports.GetMetadata(new Guid(report.Guid), Changed));
            Assert.Equal("<m/>", Reports.GetMetadata(report.Name, Changed.AddSeconds(-1)));
            Assert.Equal("", Reports.GetMetadata(report.Name, Changed));
        }

        [Fact]
        public void UpdateReportSavesTheReportAsAModuleWithOneAdministratorsAcl()
        {
            Report report = NewReport();
            Assert.Equal("r|r 256|Administrators 2 15|1", ReportRows(report.Guid));
            report.Name = "s";
            Manage.UpdateReport(report);
            Assert.Equal("s|s 256|Administrators 2 15|1", ReportRows(report.Guid));
        }

        [Fact]
        public void UpdateReportNotAsModuleRemovesItsModuleAclsAndModuleGroups()
        {
            Report report = NewReport();
            report.Module = false;
            Manage.UpdateReport(report);
            Assert.Equal("r|||0", ReportRows(report.Guid));
        }

        [Fact]
        public void DeleteReportRemovesTheReportItsModuleModuleGroupsAndAcls()
        {
            Report report = NewReport();
            Manage.DeleteReport(report);
            Assert.Equal("|||0", ReportRows(report.Guid));
        }
    }
}
