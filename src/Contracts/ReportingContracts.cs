/*
 * Declares the contract for building report pages, where one class, RdlXamlRoot, is both the
 * request and the reply. The request names the report and, as type-name strings, a data entity
 * with its condition, Skip and Count, and a service interface with a method. The three GetXaml
 * overloads pass rows as an IList, pass nothing, or pass a list of argument objects.
 */
using System.Collections;
using System.Collections.Generic;

namespace ZENSANIA.Reporting
{
    /// <summary>
    /// 报表服务：按报表定义生成 XAML 页面
    /// </summary>
    public interface IReportService
    {
        RdlXamlRoot GetXaml(RdlXamlRoot request, IList reportData);
        RdlXamlRoot GetXaml(RdlXamlRoot request);
        RdlXamlRoot GetXaml(RdlXamlRoot request, List<object> args);
    }

    /// <summary>
    /// 报表请求与结果：报表名、数据来源与生成的页面
    /// </summary>
    public class RdlXamlRoot
    {
        public string Name { get; set; }
        public List<string> Pages { get; set; }
        public int PageCount { get; set; }
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }

        /// <summary>
        /// 数据实体类型名及其查询条件、跳过与读取的行数
        /// </summary>
        public string TData { get; set; }
        public string Condition { get; set; }
        public int Skip { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// 提供数据的服务接口类型名及其方法
        /// </summary>
        public string TService { get; set; }
        public string Method { get; set; }
    }
}
