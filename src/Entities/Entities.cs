/*
 * Defines the ORM entities for settings, scripts, access control, roles, modules, navigation,
 * desktop items, input dictionaries, reports, logs, bug reports, certificates and jobs. Most
 * derive from DataEntity, and those with a [Key] property are keyed by it. AppSetting and Script
 * share a two-part key of Category and Key. NavigationResult is a plain container, and
 * NavigateModule extends Module with its group's ID and name so that navigation can return modules
 * already placed in groups. Module.Used is the only member here with logic, and it is a computed
 * check on flag bits.
 */
using System;
using System.Collections.Generic;
using ZENSANIA.Data.ORM;

namespace ZENSANIA.Explorer.Entities
{
    /// <summary>
    /// 系统配置项
    /// </summary>
    public class AppSetting : DataEntity
    {
        /// <summary>
        /// Category and Key are both marked [Key], so a setting is found by the pair; the same Key
        /// can appear under different categories.
        /// </summary>
        [Key] public string Category { get; set; }
        [Key] public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// 脚本
    /// </summary>
    public class Script : DataEntity
    {
        [Key] public string Category { get; set; }
        [Key] public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// 访问控制项：授权者对对象的权限
    /// </summary>
    public class ACL : DataEntity
    {
        /// <summary>
        /// No property is marked [Key], so one privileger can hold several rows for different types
        /// and objects.
        /// </summary>
        public string Privileger { get; set; }
        public int PType { get; set; }
        public string PObject { get; set; }
        public int PValue { get; set; }
    }

    /// <summary>
    /// 账户的角色分配
    /// </summary>
    public class AccountGrouping : DataEntity
    {
        /// <summary>
        /// A link row with no key: one login can appear once per role name.
        /// </summary>
        public string LoginID { get; set; }
        public string RoleName { get; set; }
    }

    /// <summary>
    /// 角色
    /// </summary>
    public class Role : DataEntity
    {
        [Key] public string Name { get; set; }
    }

    /// <summary>
    /// 模块
    /// </summary>
    public class Module : DataEntity
    {
        /// <summary>
        /// The key is a string that holds a GUID; ModuleGroup.ObjectID and DesktopItem.PObject are
        /// strings of the same kind.
        /// </summary>
        [Key] public string Guid { get; set; }
        public string Name { get; set; }
        public string Assembly { get; set; }
        public string Type { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public int Attributes { get; set; }
        public string Version { get; set; }
        public string Developer { get; set; }
        public int SortCode { get; set; }
        public string Package { get; set; }
        public byte[] Icon { get; set; }
        public DateTime LMTime { get; set; }

        /// <summary>
        /// 模块是否启用：未设置导航排除标志（16、32）
        /// </summary>
        public bool Used
        {
            // Each flag is tested on its own: Attributes 17 (16+1) gives false, 40 (32+8) gives
            // false, 12 (8+4) gives true, and bits other than 16 and 32 never change the result.
            get { return (Attributes & 16) != 16 && (Attributes & 32) != 32; }
        }
    }

    /// <summary>
    /// 导航分组
    /// </summary>
    public class NavigateGroup : DataEntity
    {
        [Key] public string ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ParentID has the same type as ID, so a group can point to another group.
        /// </summary>
        public string ParentID { get; set; }
        public int Attributes { get; set; }
        public int SortCode { get; set; }
    }

    /// <summary>
    /// 分组中的模块
    /// </summary>
    public class ModuleGroup : DataEntity
    {
        public string GroupID { get; set; }
        public string ObjectID { get; set; }
    }

    /// <summary>
    /// 导航中的模块及其分组
    /// </summary>
    public class NavigateModule : Module
    {
        /// <summary>
        /// These two fields are added on top of the Module columns that this class inherits.
        /// </summary>
        public string GroupID { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>
    /// 导航树
    /// </summary>
    public class NavigationResult
    {
        /// <summary>
        /// A plain result container that is not a DataEntity.
        /// </summary>
        public List<NavigateModule> Modules { get; set; }
        public List<NavigateGroup> Groups { get; set; }
    }

    /// <summary>
    /// 桌面项
    /// </summary>
    public class DesktopItem : DataEntity
    {
        public string LoginID { get; set; }
        public string PObject { get; set; }
        /// <summary>
        /// Counter is an int kept per login and object; IDesktopService.UpdateDesktopItemCounter
        /// takes that same pair.
        /// </summary>
        public int Counter { get; set; }
    }

    /// <summary>
    /// 输入字典
    /// </summary>
    public class InputDict : DataEntity
    {
        public string InputID { get; set; }
        public string Define { get; set; }
        public DateTime LMTime { get; set; }
    }

    /// <summary>
    /// 报表类型
    /// </summary>
    public enum ReportType
    {
        /// <summary>
        /// The only value, so every Report's RType defaults to it.
        /// </summary>
        Polular
    }

    /// <summary>
    /// 报表
    /// </summary>
    public class Report : DataEntity
    {
        [Key] public string Guid { get; set; }
        public string Name { get; set; }
        public string Explain { get; set; }
        public ReportType RType { get; set; }
        public int Attributes { get; set; }
        /// <summary>
        /// A bool here, unlike the Module entity type of the same name.
        /// </summary>
        public bool Module { get; set; }
        /// <summary>
        /// Metadata is held as a string, the type that IReportService.GetMetadata returns.
        /// </summary>
        public string Metadata { get; set; }
        public DateTime LMTime { get; set; }
    }

    /// <summary>
    /// 日志
    /// </summary>
    public class Log : DataEntity
    {
        public string ID { get; set; }
        public string LoginID { get; set; }
        public string Event { get; set; }
        public DateTime EventTime { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
    }

    /// <summary>
    /// 错误报告
    /// </summary>
    public class Bug : DataEntity
    {
        public string ID { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// The content is raw bytes, passed as they are by IBugService.Submit.
        /// </summary>
        public byte[] Content { get; set; }
        public string Author { get; set; }
        public DateTime SubmitTime { get; set; }
        public string Environment { get; set; }
        public int BugState { get; set; }
    }

    /// <summary>
    /// 证书
    /// </summary>
    public class Certificate : DataEntity
    {
        [Key] public string Guid { get; set; }
        public string LoginID { get; set; }
        public string Name { get; set; }
        public int CertState { get; set; }
        /// <summary>
        /// The private key is stored as a string, while ICertificateService.CreateX509Cert hands it
        /// out as RSAParameters.
        /// </summary>
        public string PrivateKey { get; set; }
        public string CertInfo { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    /// <summary>
    /// 作业
    /// </summary>
    public class Job : DataEntity
    {
        public string JobID { get; set; }

        /// <summary>
        /// 作业的调度，不是列
        /// </summary>
        public List<JobSchedule> Schedules { get; set; }
    }

    /// <summary>
    /// 作业调度
    /// </summary>
    public class JobSchedule : DataEntity
    {
        public string JobID { get; set; }
    }

    /// <summary>
    /// 作业日志
    /// </summary>
    public class JobLog : DataEntity
    {
        public string JobID { get; set; }
    }
}
