/*
 * Exposes each Explorer entity type as a property of a DataContext subclass, and every property
 * returns a DataEntityQuery for its type. Each getter builds a new query on every read, so two
 * reads of the same property give separate objects and nothing is cached. The getters pass nothing
 * to the query, not even the context instance.
 */
using ZENSANIA.Data;
using ZENSANIA.Data.Linq;

namespace ZENSANIA.Explorer.Entities
{
    /// <summary>
    /// The Explorer database: one query per table.
    /// </summary>
    public class DbEntities : DataContext
    {
        /// <summary>
        /// The pattern here is the same for every property below: a new query per read and no
        /// stored field.
        /// </summary>
        public DataEntityQuery<AppSetting> AppSettings { get { return new DataEntityQuery<AppSetting>(); } }

        public DataEntityQuery<ACL> ACLs { get { return new DataEntityQuery<ACL>(); } }

        public DataEntityQuery<NavigateGroup> NavigateGroups { get { return new DataEntityQuery<NavigateGroup>(); } }

        public DataEntityQuery<DesktopItem> DesktopItems { get { return new DataEntityQuery<DesktopItem>(); } }

        public DataEntityQuery<Module> Modules { get { return new DataEntityQuery<Module>(); } }

        /// <summary>
        /// ModuleGroups and AccountGroupings hold link rows: group to object, and login to role
        /// name.
        /// </summary>
        public DataEntityQuery<ModuleGroup> ModuleGroups { get { return new DataEntityQuery<ModuleGroup>(); } }

        public DataEntityQuery<AccountGrouping> AccountGroupings { get { return new DataEntityQuery<AccountGrouping>(); } }

        public DataEntityQuery<InputDict> InputDicts { get { return new DataEntityQuery<InputDict>(); } }

        public DataEntityQuery<Role> Roles { get { return new DataEntityQuery<Role>(); } }

        public DataEntityQuery<Report> Reports { get { return new DataEntityQuery<Report>(); } }

        public DataEntityQuery<Script> Scripts { get { return new DataEntityQuery<Script>(); } }

        /// <summary>
        /// The contact entities come from Contacts.cs and share this single context with the system
        /// tables.
        /// </summary>
        public DataEntityQuery<Organization> Organizations { get { return new DataEntityQuery<Organization>(); } }

        public DataEntityQuery<Account> Accounts { get { return new DataEntityQuery<Account>(); } }

        public DataEntityQuery<Friend> Friends { get { return new DataEntityQuery<Friend>(); } }

        public DataEntityQuery<FriendGroup> FriendGroups { get { return new DataEntityQuery<FriendGroup>(); } }

        public DataEntityQuery<Crowd> Crowds { get { return new DataEntityQuery<Crowd>(); } }

        public DataEntityQuery<AccountCrowd> AccountCrowds { get { return new DataEntityQuery<AccountCrowd>(); } }

        /// <summary>
        /// The four metadata entity types each get their own query here.
        /// </summary>
        public DataEntityQuery<Metadata> Metadatas { get { return new DataEntityQuery<Metadata>(); } }

        public DataEntityQuery<MetaVersionTag> MetaVersionTags { get { return new DataEntityQuery<MetaVersionTag>(); } }

        public DataEntityQuery<MetaSpace> MetaSpaces { get { return new DataEntityQuery<MetaSpace>(); } }

        public DataEntityQuery<EnumObject> EnumObjects { get { return new DataEntityQuery<EnumObject>(); } }

        /// <summary>
        /// EnumObject.Items is not a column, so its element type is queried here on its own.
        /// </summary>
        public DataEntityQuery<EnumSubItem> EnumSubItems { get { return new DataEntityQuery<EnumSubItem>(); } }

        /// <summary>
        /// Job.Schedules is not a column either; JobSchedule and JobLog rows have queries of their
        /// own and are tied to jobs by JobID.
        /// </summary>
        public DataEntityQuery<Job> Jobs { get { return new DataEntityQuery<Job>(); } }

        public DataEntityQuery<JobSchedule> JobSchedules { get { return new DataEntityQuery<JobSchedule>(); } }

        public DataEntityQuery<JobLog> JobLogs { get { return new DataEntityQuery<JobLog>(); } }
    }
}
