/*
 * Holds the program's strings in a dictionary keyed by number and fills it lazily. Every GetString
 * call first runs Initializer.LoadStrings. The first time, LoadStrings builds the table under a
 * lock; after that it returns at once. The Initialize methods of BugService and
 * PasswordProviderLocator call LoadStrings too, so whichever runs first builds the table.
 */
using System.Collections.Generic;

namespace LookupStrings
{
    /// <summary>
    /// 字符串表：按偏移量读取程序使用的字符串
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// Null until the first LoadStrings call; the null check there is what makes loading happen
        /// only once.
        /// </summary>
        internal static Dictionary<int, string> Strings;

        public static string GetString(int offset)
        {
            RuntimeSupport.Initializer.LoadStrings();
            // A key that is not in the table throws KeyNotFoundException; there is no fallback
            // text.
            return Strings[offset];
        }
    }
}

namespace RuntimeSupport
{
    /// <summary>
    /// 运行时初始化：载入字符串表（仅一次）
    /// </summary>
    internal static class Initializer
    {
        private static readonly object syncRoot = new object();

        public static void LoadStrings()
        {
            lock (syncRoot)
            {
                // Checked inside the lock, so two threads racing on first use build the table only
                // once.
                if (LookupStrings.StringTable.Strings != null)
                    return;
                // Keys are offsets rather than consecutive indices, and some texts appear under
                // several keys, so callers must use the exact key.
                LookupStrings.StringTable.Strings = new Dictionary<int, string>
                {
                    { 60, "PasswordProvider" }, { 102, "null" }, { 114, "yyyy-MM-dd HH:mm:ss" },
                    { 156, "编译错误：" }, { 174, "运行错误：" },
                    { 6400, "image" }, { 6414, ".png" }, { 6462, "password" }, { 6504, "password" },
                    { 6546, "cipher" }, { 6624, "cipher" }, { 6482, "参数不能为空。" }, { 6524, "参数不能为空。" },
                    { 6556, "参数不能为空。" }, { 6578, "密文长度不正确。" },
                    { 8370, "-" }, { 8376, "0000000000000000" }, { 8412, "X4" }, { 8420, "X4" },
                    { 8428, "Win32_Processor" }, { 8462, "ProcessorId" }, { 8488, "," },
                    { 8494, "SELECT * FROM Win32_PhysicalMedia" }, { 8564, "SerialNumber" }, { 8592, "Win32_DiskDrive" },
                    { 8626, "Model" }, { 8640, "_" }, { 8646, "Win32_LogicalDisk" }, { 8684, "DriveType" }, { 8706, "3" },
                    { 8712, "VolumeSerialNumber" },
                    { 8752, @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" },
                    { 8916, @"\Connection" }, { 8942, "PnpInstanceID" }, { 8972, "MediaSubType" }, { 9000, "PCI" },
                    { 9010, "{0}-{1}-{2}-{3}-{4}-{5}" }, { 9060, "," }, { 9120, "00000-00000-00000-000" }, { 9166, "Unknown" },
                    { 9184, "License.lic" }, { 9210, "许可文件不存在。" }, { 9252, "\r" }, { 9258, "\r\n" }, { 9266, "\n" },
                    { 9272, "许可文件格式不正确。" }, { 9292, "LICENSE" }
                };
            }
        }
    }
}
