/*
 * Builds a list of XAML page strings for a report definition stored under a given name. The three
 * GetXaml overloads take their data from different places. One selects rows through OrmAccessor.
 * Another calls a method on a service interface by reflection and collects the items it returns.
 * Both pass their data to the first overload, which loads the Report entity, deserializes its
 * metadata and renders it, or returns one placeholder page when no definition exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Services;
using ZENSANIA.Data;
using ZENSANIA.Data.ORM;
using ZENSANIA.Context;
using ZENSANIA.Objects;
using ZENSANIA.Metadatas;
using ZENSANIA.Serialization;
using System.Collections;
using System.Reflection;

namespace ZENSANIA.Reporting
{
    [ServiceObject("报表服务", ""), ServiceBind(typeof(IReportService))]
    public class ReportService : DataService, IReportService
    {
        public RdlXamlRoot GetXaml(RdlXamlRoot request, IList reportData)
        {
            string componentName = Configure.Configures.System.ReportComponent;
            IContainer container = ContextHelper.GetContext().Container;
            if (!container.HasComponent(componentName))
                throw new Exception("没有找到报表工作组件！");

            RdlSilverRender rdlRender = container.GetComponentInstance(componentName) as RdlSilverRender;
            if (rdlRender == null)
                throw new Exception("报表工作组件类型不正确！");
           
            Report enReport = new Report();
            enReport.Name = request.Name;
            enReport.Read();
            RdlXamlRoot result = new RdlXamlRoot();
            if (enReport.Exists)
            {
                RdlSilverRender render = new RdlSilverRender();
                render.BaseUrl = rdlRender.BaseUrl;
                render.BaseDirectory = rdlRender.BaseDirectory;
                render.ImageDirectory = rdlRender.ImageDirectory;
                // The entity's Metadata holds ReportMetadata as XML, and its Define member is the
                // RDL source handed to the renderer.
                ReportMetadata reportMetadata = SerializeHelper.DeserializeXml<ReportMetadata>(enReport.Metadata);
                render.SourceRdl = reportMetadata.Define;
                render.DataObject = reportData;  //报表数据
                result.Pages = render.GetXamlList();
                result.PageCount = render.PageCount;
                result.PageHeight = render.PageHeight;
                result.PageWidth = render.PageWidth;
            }
            else
            {
                // Only Pages is set on this branch, so PageCount, PageHeight and PageWidth keep
                // the defaults of a new RdlXamlRoot.
                StringBuilder xaml = new StringBuilder();
                xaml.Append("<Canvas  Width=\"210\" Height=\"297\"  Background=\"White\">");
                xaml.Append("<TextBlock Canvas.Left=\"20\" Canvas.Top=\"20\" FontSize=\"30\" Text=\"未找到报表定义，请通过报表设计器进行创建！\"></TextBlock>");
                xaml.Append("</Canvas >");

                result.Pages = new List<string>();
                result.Pages.Add(xaml.ToString());
            }

            return result;
        }

        public RdlXamlRoot GetXaml(RdlXamlRoot request)
        {
            // Skip and Count page the selected rows, for example Skip 20 and Count 10 ask for rows
            // 21 to 30.
            IList reportData = OrmAccessor.Select2(request.TData, request.Condition, new List<string>(), request.Skip, request.Count);
            return GetXaml(request, reportData);
        }

        public RdlXamlRoot GetXaml(RdlXamlRoot request, List<object> args)
        {
            // InvokeMember needs an array, and its order must match the target method's
            // parameters.
            object[] paras = new object[args.Count];
            args.CopyTo(paras);
            Type t = Type.GetType(request.TService);
            object serviceObject = ServiceContainer.GetService(t);
            // The service is resolved before the check, which requires TService to name an
            // interface and the resolved object's class to carry ServiceBindAttribute.
            if (!t.IsInterface || !Attribute.IsDefined(serviceObject.GetType(), typeof(ServiceBindAttribute)))
                throw new Exception("这不是一个服务接口！");
            object o = t.InvokeMember(request.Method,
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                    null, serviceObject, paras);

            IEnumerable enumerable = o as IEnumerable;
            if (enumerable == null)
                throw new Exception("这个方法没有返回列表对象！");

            List<IDataEntity> datas = new List<IDataEntity>();
            IEnumerator enumertor = enumerable.GetEnumerator();
            while (enumertor.MoveNext())
            {
                // An item that is not an IDataEntity is added as null rather than skipped, so the
                // list keeps the returned item count.
                datas.Add(enumertor.Current as IDataEntity);
            }

            return GetXaml(request, datas);
        }
    }
}
