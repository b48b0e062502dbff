/*
 * Declares, in four namespaces, the service interfaces of the Explorer back end: passwords,
 * logging, permissions and access checks, navigation groups and modules, reports, scripts,
 * metadata versioning, contacts, certificates, jobs, desktop items, settings, roles, accounts and
 * input dictionaries. Only signatures are given, and the values they exchange are mostly the
 * entity classes of ZENSANIA.Explorer.Entities, so a change to an entity reaches every contract
 * that passes it. Users are named by login ID strings, the type of Account's key. Two unrelated
 * interfaces are named IReportService: the one in ZENSANIA.Explorer.BLL returns metadata strings,
 * while the one in ZENSANIA.Reporting builds pages.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZENSANIA.Explorer.Entities;

namespace ZENSANIA.Explorer
{
    /// <summary>
    /// 密码提供者：口令的加密与验证
    /// </summary>
    public interface IPasswordProvider
    {
        /// <summary>
        /// Password forms travel as byte arrays, the same type as Account.Password, and Verify
        /// takes the plaintext together with such an array.
        /// </summary>
        byte[] EmptyPasswordHash();
        byte[] Encrypt(string password);
        bool Verify(string password, byte[] cipher);
    }
}

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// 日志记录服务
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// The arguments line up with the LoginID, HostName and IpAddress fields of the Log entity;
        /// Info is the only free text.
        /// </summary>
        void Log(string LoginID, string Info, string HostName, string IpAddress);
    }

    /// <summary>
    /// 授权服务
    /// </summary>
    public interface IPermissionService
    {
        /// <summary>
        /// privileger, pType and objects match ACL.Privileger, ACL.PType and ACL.PObject; objects
        /// is a list, so one call covers many objects for a single privileger and type.
        /// </summary>
        void UpdatePermissions(string privileger, int pType, List<string> objects, bool onlyNavigation);
    }

    /// <summary>
    /// 报表服务
    /// </summary>
    public interface IReportService
    {
        /// <summary>
        /// Reports are looked up by Guid or by name, which are Report's key and Name fields; each
        /// lookup has a second form that also takes an updateTime.
        /// </summary>
        string GetMetadata(Guid reportID);
        string GetMetadata(Guid reportID, DateTime updateTime);
        string GetMetadata(string name);
        string GetMetadata(string name, DateTime updateTime);
    }

    /// <summary>
    /// 错误报告服务
    /// </summary>
    public interface IBugService
    {
        /// <summary>
        /// Subject, Content and environment match the Bug entity's Subject, Content and Environment
        /// fields.
        /// </summary>
        void Submit(string Subject, byte[] Content, string environment);
    }

    /// <summary>
    /// 访问控制/权限验证服务
    /// </summary>
    public interface IACLService
    {
        /// <summary>
        /// Clear can be scoped by a Guid, by a privileger, or by both together.
        /// </summary>
        void Clear(Guid guid);
        void Clear(string privileger);
        void Clear(Guid guid, string privileger);
        /// <summary>
        /// This form returns an int, while the overload below takes an int of privileges and
        /// returns a bool; ACL.PValue is also an int.
        /// </summary>
        int Demand(Guid module, string loginID);
        bool Demand(Guid module, string loginID, int privileges);
    }

    /// <summary>
    /// 分组服务
    /// </summary>
    public interface IGroupService
    {
        /// <summary>
        /// Modules are passed as a list of strings, and ModuleGroup.ObjectID, which pairs a group
        /// with an object, is also a string.
        /// </summary>
        void AddMember(NavigateGroup dataEntity, List<string> modules);
        void RemoveMember(NavigateGroup dataEntity, List<string> modules);
        NavigateGroup UpdateGroup(NavigateGroup group, List<string> modules);
        void DeleteGroup(NavigateGroup group);
        /// <summary>
        /// Group IDs are Guids here, although NavigateGroup.ID is a string; the second form also
        /// takes an int, the type of NavigateGroup.Attributes.
        /// </summary>
        List<NavigateGroup> GetSubGroups(Guid ID);
        List<NavigateGroup> GetSubGroups(Guid ID, int attributes);
    }

    /// <summary>
    /// 报表管理服务
    /// </summary>
    public interface IReportManageService
    {
        void UpdateReport(Report report);
        void DeleteReport(Report m_Report);
    }

    /// <summary>
    /// 脚本服务
    /// </summary>
    public interface IScriptService
    {
        /// <summary>
        /// Get and CacheGet have the same signatures as in IAppSettingService, and category and
        /// itemKey match Script's two-part key of Category and Key.
        /// </summary>
        string Get(string category, string itemKey);
        string CacheGet(string category, string itemKey);
        /// <summary>
        /// Each Run method takes source text and returns a string.
        /// </summary>
        string RunLuaScript(string script);
        string RunCSharp(string script);
        string RunJavaScript(string script);
    }

    /// <summary>
    /// 登录导航服务
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// The reply bundles NavigateModule rows with the NavigateGroup rows they refer to through
        /// GroupID.
        /// </summary>
        NavigationResult GetNavigation(String loginID);
    }

    /// <summary>
    /// 模块管理服务
    /// </summary>
    public interface IModuleService
    {
        void InstallModule(Module module);
        void UnstallModule(Module module);
        /// <summary>
        /// A module's ACL list is saved in the same call as the module itself.
        /// </summary>
        void UpdateModule(Module module, List<ACL> acls);
        List<Module> GetModules(Guid groupID);
        /// <summary>
        /// SortCode is an int field on each Module passed in.
        /// </summary>
        void UpdateSortCode(List<Module> modules);
    }

    /// <summary>
    /// 元数据服务
    /// </summary>
    public interface IMetaDataService
    {
        void DeleteMetaData(Metadata meta);
        void NewMetaData(Metadata meta, string LoginID);
        void UpdateMetaData(Metadata meta, string LoginID);
        /// <summary>
        /// Check-in and check-out take a Tags string; MetaVersionTag stores a Tag together with
        /// MetaID and Version.
        /// </summary>
        void CheckIn(Metadata meta, string LoginID, string Tags);
        void CheckOut(Metadata meta, string LoginID, string Tags);
        void CheckUndo(Metadata meta, string LoginID);
        bool SpaceCanDelete(MetaSpace space);
        void UpdateEnumObject(EnumObject enumObject, string LoginID);
    }

    /// <summary>
    /// 通讯录服务：好友、分组与业务小组
    /// </summary>
    public interface IMagpieService
    {
        /// <summary>
        /// One call returns every list in ContactResult for a single login.
        /// </summary>
        ContactResult GetContact(string loginID);
        void SaveFriendGroup(FriendGroup friendGroup);
        bool AddFriend(Friend friend);
        void DeleteFriend(Friend friend);
        /// <summary>
        /// The password is a plain string passed apart from the Account, whose own Password field
        /// is a byte array.
        /// </summary>
        void CreateAccount(Account account, string password);
        void UpdateAccount(Account account);
        void UpdateCrowd(Crowd crowd);
        void CrowdAdd(string crowdID, List<string> loginIDs);
        void CrowdDismiss(string crowdID, string loginID);
        void CrowdExit(string crowdID, string loginID);
        List<Crowd> SeachCrowds(string key);
        List<string> SeachFriends(string key);
    }

    /// <summary>
    /// 证书服务
    /// </summary>
    public interface ICertificateService
    {
        IMakeCertParameters Parameters { get; set; }
        /// <summary>
        /// The private key comes back through the out parameter, not inside the returned
        /// certificate object.
        /// </summary>
        X509Certificate2 CreateX509Cert(string friendlyName, string subject, DateTime beginDate, DateTime endDate, int serialNumber, out RSAParameters privateKey);
        /// <summary>
        /// Apply and UpdateCert return a Guid, the kind of value that GetCert then takes;
        /// Certificate.Guid is stored as a string.
        /// </summary>
        Guid Apply(string loginID, string passWord, string friendName, int limitTime);
        string GetCert(Guid guid);
        Guid UpdateCert(string loginID, string passWord, Guid guid);
        Guid GetCertGuid(string loginID);
        void RevokeCert(string loginID, string passWord, Guid guid);
        List<Certificate> GetCertificateList();
        List<Certificate> GetCertificateList(string loginID);
        List<Certificate> GetCertificateList(int state);
        /// <summary>
        /// The list overloads filter by login, by state (an int like Certificate.CertState), or by
        /// login, state and a time limit together.
        /// </summary>
        List<Certificate> GetCertificateList(string loginID, int state, DateTime limitTime);
    }

    /// <summary>
    /// 制作证书的参数
    /// </summary>
    public interface IMakeCertParameters
    {
        /// <summary>
        /// These settings are exposed through ICertificateService.Parameters.
        /// </summary>
        string MakeCertPath { get; set; }
        string CertSavePath { get; set; }
        string CertFileName { get; set; }
        int LimitTime { get; set; }
        bool Auditing { get; set; }
    }
}

namespace ZENSANIA.Explorer.BLL.Contracts
{
    /// <summary>
    /// 作业服务
    /// </summary>
    public interface IJobService
    {
        /// <summary>
        /// Jobs are addressed by Guid, although Job.JobID is a string.
        /// </summary>
        void DeleteJob(Guid jobID);
        void UpdateJob(Job job);
        void Run(Guid jobID);
    }

    /// <summary>
    /// 桌面服务
    /// </summary>
    public interface IDesktopService
    {
        List<DesktopItem> GetDesktopItems(string loginID);
        /// <summary>
        /// The module name and login ID identify one DesktopItem through its LoginID and PObject
        /// fields.
        /// </summary>
        void UpdateDesktopItemCounter(string loginID, string module);
    }

    /// <summary>
    /// 系统配置服务
    /// </summary>
    public interface IAppSettingService
    {
        /// <summary>
        /// Three of the lookups share the category and itemKey pair, which is AppSetting's two-part
        /// key.
        /// </summary>
        string Get(string category, string itemKey);
        string GetAppSetting(string category, string itemKey);
        List<AppSetting> GetAppSettingList(string category);
        string CacheGet(string category, string itemKey);
    }

    /// <summary>
    /// 角色管理服务
    /// </summary>
    public interface IRoleService
    {
        void DeleteRole(Role role);
        /// <summary>
        /// The role's accounts and ACLs are saved in the same call as the role.
        /// </summary>
        void UpdateRole(Role role, List<string> accounts, List<ACL> acls);
        List<Role> GetRoles(String LoginID);
    }

    /// <summary>
    /// 账户管理服务
    /// </summary>
    public interface IAccountService
    {
        void Delete(Account account);
        void DeleteOrganization(string category);
        /// <summary>
        /// The password is a plain string, while the role list and ACL list travel with the account
        /// in one call.
        /// </summary>
        void UpdateAccount(Account account, string password, List<string> roleList, List<ACL> aclList);
        void UpdatePassword(string LoginID, string password);
        bool VerifyPassword(string loginID, string password);
        List<Account> GetAccounts(string roleName);
    }
}

namespace ZENSANIA.Explorer.BLL.Contracts.Services
{
    /// <summary>
    /// 输入字典服务
    /// </summary>
    public interface IInputDictService
    {
        /// <summary>
        /// The second form adds an updateTime; InputDict carries an LMTime field.
        /// </summary>
        string GetInputMetadata(Guid inputID);
        string GetInputMetadata(Guid inputID, DateTime updateTime);
    }
}
