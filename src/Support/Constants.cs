namespace ZENSANIA.Explorer
{
    /// <summary>
    /// 常量
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// 系统用户
        /// </summary>
        public const string SID_SYSTEM_USER = "SYSTEM";

        /// <summary>
        /// 用户导航设置：配置类别、配置项及按分组授权过滤导航的取值
        /// </summary>
        public const string USER_NAVIGATION_SETTING = "UserNavigation";
        public const string USER_NAVIGATION_SETTING_CODE = "Code";
        public const string USER_NAVIGATION_SETTING_CODE_VALUE = "1";
    }

    /// <summary>
    /// 权限
    /// </summary>
    public static class Permission
    {
        /// <summary>
        /// 系统管理员
        /// </summary>
        public const string SA = "sa";
    }

    /// <summary>
    /// 授权者类型
    /// </summary>
    public static class PrivilegerType
    {
        public const int ModuleAdmininterator = 3;
    }

    /// <summary>
    /// 资源
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// 管理员角色
        /// </summary>
        public const string Administrators = "Administrators";
    }
}

namespace Startup
{
    /// <summary>
    /// 作业调度模块的消息标签
    /// </summary>
    public static class StartupModule
    {
        /// <summary>
        /// 作业已修改或删除
        /// </summary>
        public const string JobChangedLabel = "ZENSANIA.Explorer.Job.Changed";

        /// <summary>
        /// 立即运行作业
        /// </summary>
        public const string RunJobLabel = "ZENSANIA.Explorer.Job.Run";
    }
}

namespace TextUtilities
{
    /// <summary>
    /// 去除文本中的标记
    /// </summary>
    internal static class TagStripper
    {
        /// <summary>
        /// Removes every span from a '&lt;' to the next '&gt;', so "a&lt;b&gt;c&lt;/b&gt;" gives
        /// "ac". A '&lt;' with no later '&gt;' is kept, as in "1 &lt; 2".
        /// </summary>
        public static string StripTags(string text)
        {
            // Null text makes Regex.Replace throw ArgumentNullException.
            return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", string.Empty);
        }
    }
}
