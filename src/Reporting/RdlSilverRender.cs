using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Text;
using fyiReporting.RDL;
using ZENSANIA.Loggers;
using Rectangle = System.Drawing.Rectangle;

namespace ZENSANIA.Reporting
{
    /// <summary>
    /// Represents a RdlRender using Silvelrlight Xaml renderer.
    /// </summary>
    public class RdlSilverRender
    {
        #region Fields

        /// <summary>
        /// The collected error messages
        /// </summary>
        private List<string> m_errors;
        /// <summary>
        /// The m_error severity
        /// </summary>
        int m_errorSeverity;
        /// <summary>
        /// NoShow property
        /// </summary>
        bool m_noShow;// true when should not show this page
        /// <summary>
        /// The m_pages
        /// </summary>
        Pages m_pages;
        /// <summary>
        /// The m_xaml pages
        /// </summary>
        string[] m_xamlPages;
        /// <summary>
        /// The horizontal resolution in pixels per inch
        /// </summary>
        float m_DpiX;
        /// <summary>
        /// The vertical resolution in pixels per inch
        /// </summary>
        float m_DpiY;
        /// <summary>
        /// The m_element counter
        /// </summary>
        int m_elementCounter;
        /// <summary>
        /// The m_images
        /// </summary>
        Dictionary<string, PageImage> m_images;

        string m_baseUrl;
        string m_imageDirectory;
        string m_baseDirectory;

        private ZipOutputStream m_zos = null;

        /// <summary>
        /// The m_img list
        /// </summary>
        Dictionary<string, string> m_imgList;

        string m_sourceRdl;

        /// <summary>
        /// The border lines already written for the current page
        /// </summary>
        List<BorderLine> m_lines;

        /// <summary>
        /// The number of points per inch
        /// </summary>
        float m_PointsPerInch;
        #endregion

        /// <summary>
        /// Initializes a new instance with a screen resolution of 96 pixels per inch.
        /// </summary>
        public RdlSilverRender()
        {
            // With 96 px and 72 pt per inch, 1 pt is 1.333 px. For example, a 612 pt page width
            // becomes 816 px.
            m_DpiX = m_DpiY = 96;
            m_PointsPerInch = 72;
            m_images = new Dictionary<string, PageImage>();
        }

        #region Properties
        /// <summary>
        /// Gets or sets the RDL string.
        /// </summary>
        /// <value>
        /// The source RDL.
        /// </value>
        public string SourceRdl
        {
            get { return m_sourceRdl; }
            set
            {
                // Assigning null is ignored and keeps the previous definition.
                if (value != null)
                    m_sourceRdl = value;
            }
        }
        /// <summary>
        /// Gets or sets the data object.
        /// </summary>
        /// <value>
        /// The data object.
        /// </value>
        public object DataObject { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [no show].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [no show]; otherwise, <c>false</c>.
        /// </value>
        public bool NoShow
        {
            get { return m_noShow; }
            set { m_noShow = value; }
        }

        /// <summary>
        /// Gets the page count.
        /// </summary>
        /// <value>
        /// The page count.
        /// </value>
        public int PageCount
        {
            get
            {
                // m_xamlPages stays null until a Get method has run the report, so this needs a
                // prior successful run.
                return m_xamlPages.Length;
            }
        }

        /// <summary>
        /// Gets the width of the page.
        /// </summary>
        /// <value>
        /// The width of the page.
        /// </value>
        public float PageWidth
        {
            // m_pages is set only once the report has run.
            get { return m_pages.PageWidth; }
        }

        /// <summary>
        /// Gets the height of the page.
        /// </summary>
        /// <value>
        /// The height of the page.
        /// </value>
        public float PageHeight
        {
            get { return m_pages.PageHeight; }
        }

        /// <summary>
        /// Gets or sets the base URL.
        /// </summary>
        /// <value>
        /// The base URL.
        /// </value>
        public string BaseUrl
        {
            get { return m_baseUrl; }
            set { m_baseUrl = value; }
        }

        public string BaseDirectory
        {
            get { return m_baseDirectory; }
            set { m_baseDirectory = value; }
        }

        public string ImageDirectory
        {
            get { return m_imageDirectory; }
            set { m_imageDirectory = value; }
        }

        #endregion

        #region Initialize
        /// <summary>
        /// Runs the report when it has not been run yet.
        /// </summary>
        /// <returns>
        /// <c>false</c> if the report pages could not be produced.
        /// </returns>
        private bool Initialize()
        {
            // Run is repeated on each call while m_xamlPages is null. A report that fails to build
            // is therefore parsed again on every request and adds its errors again.
            if (m_xamlPages == null)
                Run();
            return m_xamlPages != null;
        }
        #endregion Initialize

        #region Silverlight XAML renderer
        /// <summary>
        /// Gets the xaml.
        /// </summary>
        /// <param name="pageno">The pageno.</param>
        /// <returns></returns>
        public string GetXaml(int pageno)
        {
            int pageidx;
            string page = null;
            if (!Initialize())
                return null;

            // pageno is 1-based and clamped into range. With 3 pages, pageno 7 gives index 2, and
            // pageno 0 gives index 0.
            pageidx = Math.Min(pageno - 1, m_xamlPages.Length - 1);
            pageidx = Math.Max(pageidx, 0);
            page = GetPageXaml(pageidx);

            return page;
        }

        /// <summary>
        /// Gets the zip.
        /// </summary>
        /// <returns></returns>
        public byte[] GetZip()
        {
            byte[] data;
            if (!Initialize())
                return null;

            MemoryStream ostrm = new MemoryStream();
            // Stays null until the stream exists, so the finally block only finishes a stream that
            // an exception left open.
            m_zos = null;
            try
            {
                ZipWrap.Init();
                m_imgList = new Dictionary<string, string>();

                // Create the outputstream
                m_zos = new ZipOutputStream(ostrm);

                // Create each page and add it to the zip folder
                int ii = 1;
                // Each page is rendered again here, bypassing the m_xamlPages cache. Entries are
                // named page1.xaml, page2.xaml, and so on.
                foreach (Page p in m_pages)
                {
                    string s = GetXaml(p);

                    string name = string.Format(@"page{0}.xaml", ii++);
                    ZipEntry ze = new ZipEntry(name);
                    m_zos.PutNextEntry(ze);
                    m_zos.Write(s);
                }
                // Deal with resource file as the last entry
                ZipEntry zer = new ZipEntry("resource.xaml");
                m_zos.PutNextEntry(zer);
                m_zos.Write(string.Format(
    @"<ResourceDictionary
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
    <!-- Make sure we have the namespace settings to convert XAML back to RDL -->
    <sys:Double x:Key=""RdlPageCount"">{0}</sys:Double>
    <sys:Double x:Key=""RdlPageWidth"">{1}</sys:Double>
    <sys:Double x:Key=""RdlPageHeight"">{2}</sys:Double>
    <!-- Direct reference to fonts has been removed -->
</ResourceDictionary>
",
    m_pages.Count,
    PtToPixX(m_pages.PageWidth), PtToPixY(m_pages.PageHeight)
    ));

                m_zos.Finish();
                // Cleared after Finish so the finally block does not finish the stream a second
                // time.
                m_zos = null;
                data = ostrm.ToArray();
            }
            finally
            {
                if (m_zos != null)
                {
                    m_zos.Finish();
                    m_zos = null;
                }
                ostrm.Close();
                // The image list lives only for the duration of one GetZip call.
                m_imgList = null;
            }
            return data;
        }

        /// <summary>
        /// Gets the xaml list.
        /// </summary>
        /// <returns></returns>
        public List<string> GetXamlList()
        {
            if (!Initialize())
                return null;

            List<string> l = new List<string>(PageCount);

            int pageno = 1;
            string s;
            foreach (Page p in m_pages)
            {
                s = GetXaml(p);
                l.Add(s);
                pageno++;
            }
            return l;
        }

        string GetPageXaml(int pageIdx)
        {
            try
            {
                // A null slot means the page is not rendered yet. Pages are rendered on first
                // request and then cached.
                if (m_xamlPages[pageIdx] == null)
                {
                    Page p = m_pages[pageIdx];
                    m_xamlPages[pageIdx] = GetXaml(p);
                }

                return m_xamlPages[pageIdx];
            }
            finally
            {
                // Runs after every access, including cache hits and failures.
                m_pages.CleanUp();
            }
        }

        /// <summary>
        /// Gets the errors.
        /// </summary>
        /// <value>
        /// The errors.
        /// </value>
        public List<string> Errors { get { return m_errors; } }

        /// <summary>
        /// Gets the maximum error severity.
        /// </summary>
        /// <value>
        /// The maximum error severity.
        /// </value>
        public int MaxErrorSeverity { get { return m_errorSeverity; } }

        /// <summary>
        /// Leaves m_xamlPages null when the definition fails or NoShow is set, so Initialize
        /// reports failure. Any exception is recorded with severity 8.
        /// </summary>
        void Run()
        {
            Report r = null;
            System.Collections.Specialized.ListDictionary dataSets = new System.Collections.Specialized.ListDictionary();
            try
            {
                // Parse the report definition 
                r = GetReportDefinition();
                if (r == null)
                    return;
                if (m_noShow)
                    return;

                // The data object is placed on the report's data set before RunGetData is called.
                FillReportData(r);
                r.RunGetData(dataSets); // Get all the data for the report	
                m_pages = r.BuildPages();
                PreparePages(r);
            }
            catch (Exception e)
            {
                SetError(8, "RDL declaration is not valid, an error occured {0} ", e.Message);
            }
        }

        /// <summary>
        /// Builds the pages and prepares an empty xaml slot for each of them.
        /// </summary>
        /// <param name="rpt">The report.</param>
        private void PreparePages(Report rpt)
        {
            try
            {
                // Replaces the pages built in Run.
                m_pages = rpt.BuildPages();
                // One slot per page, where null means not rendered yet. If BuildPages throws,
                // m_xamlPages stays null and the report counts as not produced.
                m_xamlPages = new string[m_pages.Count];
                for (int i = 0; i < m_xamlPages.Length; i++)
                {
                    m_xamlPages[i] = null;
                }
            }
            catch (Exception e)
            {
                SetError(8, "Unable to build the report pages, an error occured {0} ", e.Message);
            }

            // Report messages are copied into the error list and then reset, so they are not
            // collected twice.
            if (rpt.ErrorMaxSeverity > 0)
            {
                SetLogMessages(rpt.ErrorMaxSeverity, rpt.ErrorItems);
                rpt.ErrorReset();
            }
        }

        /// <summary>
        /// Fills the report data.
        /// </summary>
        /// <param name="rpt">RPT.</param>
        private void FillReportData(Report rpt)
        {
            // Only the data set named "MyDataSet" is filled, so the RDL must define it. Accepted
            // inputs are a single entity, a sequence of entities, or a DataTable; any other object
            // leaves the data unset.
            if (DataObject == null)
            {
                return;
            }
            if (DataObject is ZENSANIA.Data.ORM.IDataEntity)
            {
                var dataEntity = DataObject as ZENSANIA.Data.ORM.IDataEntity;
                var datatable = DataTableConversion.DataTableExtensions.EntityToDataTable(dataEntity);
                var dataSet = rpt.DataSets["MyDataSet"];
                dataSet.SetData(datatable);
                return;
            }
            if (DataObject is System.Collections.IEnumerable)
            {
                var en = (DataObject as System.Collections.IEnumerable).GetEnumerator();
                // Only the first element decides. An empty sequence, or one that starts with a
                // non-entity, leaves the data unset.
                if (en.MoveNext() && (en.Current is ZENSANIA.Data.ORM.IDataEntity))
                {
                    var list = new List<ZENSANIA.Data.ORM.IDataEntity>();
                    // The source is enumerated a second time from the start, so it must support
                    // repeated enumeration. Items that are not entities are skipped.
                    en = (DataObject as System.Collections.IEnumerable).GetEnumerator();
                    while (en.MoveNext())
                    {
                        if (en.Current is ZENSANIA.Data.ORM.IDataEntity)
                        {
                            list.Add(en.Current as ZENSANIA.Data.ORM.IDataEntity);
                        }
                    }
                    if (list.Count > 0)
                    {
                        var datatable = DataTableConversion.DataTableExtensions.ToDataTable(list);
                        var dataSet = rpt.DataSets["MyDataSet"];
                        dataSet.SetData(datatable);
                    }
                }
                return;
            }
            if (DataObject is System.Data.DataTable)
            {
                var dataTable = DataObject as System.Data.DataTable;
                var dataSet = rpt.DataSets["MyDataSet"];
                dataSet.SetData(dataTable);
            }
        }

        /// <summary>
        /// Sets the error.
        /// </summary>
        /// <param name="severity">The severity.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        private void SetError(int severity, string format, params object[] args)
        {
            string msg;
            msg = string.Format(format, args);
            try
            {
                // A failure while logging is swallowed, so recording an error never throws from
                // here.
                Logger.Error(string.Format(@"An error occured while trying to parse the definition for the RDL.  <br>Error message: {0}", msg));
            }
            catch // Just in case something goes wrong in the logging
            {
                // intentional dissolve of exception
            }

            // m_errorSeverity keeps the highest severity seen so far.
            if (m_errorSeverity < severity)
                m_errorSeverity = severity;

            if (m_errors == null) m_errors = new List<string>();
            m_errors.Add(msg);
        }

        /// <summary>
        /// Called to show message collection in log.
        /// </summary>
        /// <param name="cSev">The c sev.</param>
        /// <param name="msgs">The messages.</param>
        private void SetLogMessages(int cSev, IList msgs)
        {
            if (m_errorSeverity < cSev) // keep the highest error severity
                m_errorSeverity = cSev;

            // Messages are written to the log only while the list does not exist yet. Once
            // SetError or an earlier call has created it, later messages are collected without
            // logging.
            if (m_errors == null)
            {
                m_errors = new List<string>();
                try
                {
                    foreach (string s in msgs)
                    {
                        Logger.Error(string.Format(@"RDL message: {0}", s));
                    }
                }
                catch
                {
                    // intentional dissolve of exception
                }
            }

            foreach (string s in msgs)
            {
                m_errors.Add(s);
            }
        }

        /// <summary>
        /// Gets the report definition.
        /// </summary>
        /// <returns></returns>
        Report GetReportDefinition()
        {
            Report r;
            try
            {
                RDLParser rdlp;
                rdlp = new RDLParser(m_sourceRdl);
                r = rdlp.Parse();

                // report any errors
                if (r.ErrorMaxSeverity > 0)
                {
                    SetLogMessages(r.ErrorMaxSeverity, r.ErrorItems);
                    // Severity 8 or higher discards the report. Lower severities are kept as
                    // warnings and reset so processing continues.
                    if (r.ErrorMaxSeverity >= 8) // quit processing on an error
                        r = null;
                    else
                        r.ErrorReset();
                }

                if (r != null)
                {
                    r.Name = "Silverlight renderer report";
                }
            }
            catch (Exception e)
            {
                r = null;
                SetError(8, "RDL declaration is not valid, an error occured {0} ", e.Message);
            }
            return r;
        }

        /// <summary>
        /// Gets the xaml.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <returns></returns>
        string GetXaml(Page p)
        {
            // Border de-duplication applies within one page only.
            m_lines = new List<BorderLine>();
            StringBuilder a = new StringBuilder();
            a.Append(@"<Canvas
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">");
            RenderXaml(a, p, new Rectangle(0, 0, PtToPixX(m_pages.PageWidth), PtToPixY(m_pages.PageHeight)));

            a.Append(@"
</Canvas>");
            return a.ToString();
        }

        /// <summary>
        /// Renders the XAML.
        /// </summary>
        /// <param name="xb">The xb.</param>
        /// <param name="items">The items.</param>
        /// <param name="pb">The pb.</param>
        void RenderXaml(StringBuilder xb, IEnumerable items, Rectangle pb)
        {
            // HTML text and lines are handled first and skip the rest. Other items emit their
            // content and then their borders, so borders come later in the markup and are drawn
            // over the content.
            foreach (PageItem pi in items)
            {
                if (pi is PageTextHtml)
                {
                    // PageTextHtml builds its own child items, which are then rendered
                    // recursively.
                    RenderPageTextHtml(pi as PageTextHtml, xb, new Rectangle(PtToPixX(pi.X), PtToPixY(pi.Y), PtToPixX(pi.W), PtToPixY(pi.H)));
                    continue;
                }
                if (pi is PageLine)
                {
                    PageLine pl = pi as PageLine;
                    // A line takes its color, style and width from the left border settings.
                    RenderLine(pl.SI.BColorLeft, pl.SI.BStyleLeft, PtToPixX(pl.SI.BWidthLeft), xb,
                        PtToPixX(pl.X), PtToPixY(pl.Y), PtToPixX(pl.X2), PtToPixY(pl.Y2));
                    continue;
                }

                Rectangle r = new Rectangle(PtToPixX(pi.X), PtToPixY(pi.Y), PtToPixX(pi.W), PtToPixY(pi.H));

                if (pi.SI.BackgroundImage != null)
                {
                    RenderImage(pi.SI.BackgroundImage, pi.SI, xb, r);
                }

                if (pi is PageText)
                {
                    PageText pt = pi as PageText;
                    RenderPageText(pt, xb, r);
                }
                else if (pi is PageImage)
                {
                    PageImage pimg = pi as PageImage;
                    RenderImage(pimg, xb, r);
                }
                else if (pi is PageRectangle)
                {
                    RenderRect(pi as PageRectangle, xb, r);
                }

                RenderBorders(pi, xb, r);
            }
        }

        /// <summary>
        /// Renders the style.
        /// </summary>
        /// <param name="xb">The xb.</param>
        /// <param name="si">The si.</param>
        void RenderStyle(StringBuilder xb, StyleInfo si)
        {
            // A solid fill is used when the gradient type is None or either color is empty. No
            // Fill element is written at all when the background color is empty.
            string cs, ce;
            if (si.BackgroundGradientType == BackgroundGradientTypeEnum.None ||
                si.BackgroundGradientEndColor.IsEmpty || si.BackgroundColor.IsEmpty)
            {
                if (!si.BackgroundColor.IsEmpty)
                {
                    xb.AppendFormat(@"
<Rectangle.Fill>
    <SolidColorBrush Color=""{0}"" />
</Rectangle.Fill>", HtmlColor(si.BackgroundColor));
                }
                return;
            }

            cs = HtmlColor(si.BackgroundColor);
            ce = HtmlColor(si.BackgroundGradientEndColor);
            switch (si.BackgroundGradientType)
            {
                case BackgroundGradientTypeEnum.LeftRight:
                    xb.Append(@"
<Rectangle.Fill>
    <LinearGradientBrush StartPoint=""0,0.5"" EndPoint=""1,0.5"">");
                    xb.AppendFormat(@"
        <GradientStop Offset=""0"" Color=""{0}"" />
        <GradientStop Offset=""1.0"" Color=""{1}"" />
    </LinearGradientBrush>", cs, ce);
                    break;
                case BackgroundGradientTypeEnum.TopBottom:
                    xb.Append(@"
<Rectangle.Fill>
    <LinearGradientBrush StartPoint=""0.5,0"" EndPoint=""0.5,1"">");
                    xb.AppendFormat(@"
        <GradientStop Offset=""0"" Color=""{0}"" />
        <GradientStop Offset=""1.0"" Color=""{1}"" />
    </LinearGradientBrush>", cs, ce);
                    break;
                case BackgroundGradientTypeEnum.Center:
                    // The radial gradient runs from start color to end color and back to the start
                    // color at the rim.
                    xb.Append(@"
<Rectangle.Fill>
    <RadialGradientBrush>");
                    xb.AppendFormat(@"
        <GradientStop Offset=""0"" Color=""{0}"" />
        <GradientStop Offset=""0.5"" Color=""{1}"" />
        <GradientStop Offset=""1.0"" Color=""{2}"" />
    </RadialGradientBrush>", cs, ce, cs);
                    break;
                case BackgroundGradientTypeEnum.DiagonalLeft:
                    xb.Append(@"
<Rectangle.Fill>
    <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">");
                    xb.AppendFormat(@"
        <GradientStop Offset=""0"" Color=""{0}"" />
        <GradientStop Offset=""1.0"" Color=""{1}"" />
    </LinearGradientBrush>", cs, ce);
                    break;
                case BackgroundGradientTypeEnum.DiagonalRight:
                    xb.Append(@"
<Rectangle.Fill>
    <LinearGradientBrush StartPoint=""1,0"" EndPoint=""0,1.0"">");
                    xb.AppendFormat(@"
        <GradientStop Offset=""0"" Color=""{0}"" />
        <GradientStop Offset=""1.0"" Color=""{1}"" />
    </LinearGradientBrush>", cs, ce);
                    break;
                default:
                    // Unknown gradient types fall back to a horizontal start, end, start band.
                    xb.Append(@"
<Rectangle.Fill>
    <LinearGradientBrush StartPoint=""0,0.5"" EndPoint=""1,0.5"">");
                    xb.AppendFormat(@"
        <GradientStop Offset=""0"" Color=""{0}"" />
        <GradientStop Offset=""0.5"" Color=""{1}"" />
        <GradientStop Offset=""1.0"" Color=""{0}"" />
    </LinearGradientBrush>", cs, ce);
                    break;
            }
            xb.Append(@"
</Rectangle.Fill>");
        }

        /// <summary>
        /// Renders the four borders of an item.
        /// </summary>
        /// <param name="pi">The item.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="r">The item bounds in pixels.</param>
        void RenderBorders(PageItem pi, StringBuilder xb, Rectangle r)
        {
            // Items with zero or negative width or height get no borders.
            if (r.Height <= 0 || r.Width <= 0)
                return;

            StyleInfo si = pi.SI;
            // Edges are drawn top, right, left, bottom, and every width uses the X scale. An edge
            // matching one already drawn on this page is skipped.
            RenderLine(si.BColorTop, si.BStyleTop, PtToPixX(si.BWidthTop), xb, r.X, r.Y, r.Right, r.Y);
            RenderLine(si.BColorRight, si.BStyleRight, PtToPixX(si.BWidthRight), xb, r.Right, r.Y, r.Right, r.Bottom);
            RenderLine(si.BColorLeft, si.BStyleLeft, PtToPixX(si.BWidthLeft), xb, r.X, r.Y, r.X, r.Bottom);
            RenderLine(si.BColorBottom, si.BStyleBottom, PtToPixX(si.BWidthBottom), xb, r.X, r.Bottom, r.Right, r.Bottom);
        }

        /// <summary>
        /// Renders a line.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <param name="bs">The bs.</param>
        /// <param name="w">The w.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="xbr">The XBR.</param>
        /// <param name="ybr">The ybr.</param>
        void RenderLine(System.Drawing.Color c, BorderStyleEnum bs, float w, StringBuilder xb, int x, int y, int xbr, int ybr)
        {
            // Widths arrive truncated to whole pixels, so a 0.5 pt border (0.67 px) becomes 0 and
            // is not drawn.
            if (bs == BorderStyleEnum.None || (c.IsEmpty || w <= 0))
                return; // never any border
            BorderLine d = new BorderLine();
            d.SetX1(x);
            d.SetY1(y);
            d.SetX2(xbr);
            d.SetY2(ybr);
            d.SetLineWidth(w);
            // Contains uses the overridden Equals, so an identical line or a parallel one a pixel
            // away is dropped. This collapses the shared edge between adjacent cells.
            if (m_lines.Contains(d))
                return; // line already written
            m_lines.Add(d);

            xb.AppendFormat(@"
<Line X1=""{0}"" Y1=""{1}"" X2=""{2}"" Y2=""{3}"" StrokeThickness=""{4}""", x, y, xbr, ybr, w);
            if (!c.IsEmpty)
                xb.AppendFormat(@" Stroke=""{0}""", HtmlColor(c));
            switch (bs)
            {
                case BorderStyleEnum.Dashed:
                    // Dash and gap lengths are multiples of the stroke thickness.
                    xb.Append(@" StrokeDashArray=""3,1""");
                    break;
                case BorderStyleEnum.Dotted:
                    xb.Append(@" StrokeDashArray=""1,1""");
                    break;
                default:
                    break;
            }
            xb.Append(@" />");
        }

        /// <summary>
        /// Renders the text html.
        /// </summary>
        /// <param name="pt">The pt.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="r">The r.</param>
        void RenderPageTextHtml(PageTextHtml pt, StringBuilder xb, Rectangle r)
        {
            pt.Build(m_pages.G);
            RenderXaml(xb, pt, r);
        }

        /// <summary>
        /// Renders the rect.
        /// </summary>
        /// <param name="pr">The pr.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="pb">The pb.</param>
        void RenderRect(PageRectangle pr, StringBuilder xb, Rectangle pb)
        {
            StyleInfo si = pr.SI;

            // The inner box is the bounds minus padding. For example, 100 px wide with 10 pt left
            // and right padding gives 100 - 26 = 74 px, and padding larger than the item gives a
            // negative size.
            Rectangle sr = new Rectangle(pb.Left + PtToPixX(si.PaddingLeft),
                pb.Top + PtToPixY(si.PaddingTop),
                pb.Width - PtToPixX(si.PaddingLeft + si.PaddingRight),
                pb.Height - PtToPixY(si.PaddingTop + si.PaddingBottom));

            xb.AppendFormat(@"
<Rectangle Canvas.Left=""{0}"" Canvas.Top=""{1}"" Height=""{2}"" Width=""{3}""", sr.Left, sr.Top, sr.Height, sr.Width);
            xb.Append(@">");

            RenderStyle(xb, si); // background

            xb.Append(@"
");
            xb.Append(@"</Rectangle>");
        }

        /// <summary>
        /// Renders the pt text.
        /// </summary>
        /// <param name="pt">The pt.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="pb">The pb.</param>
        void RenderPageText(PageText pt, StringBuilder xb, Rectangle pb)
        {
            StyleInfo si;
            si = pt.SI;

            // Null or empty text produces no TextBlock; the caller still draws the borders.
            if (pt.Text == null)
                return;
            if (pt.Text.Length == 0)
                return;

            Rectangle r = new Rectangle(
                pb.Left + PtToPixX(si.PaddingLeft),
                pb.Top + PtToPixY(si.PaddingTop),
                pb.Width - PtToPixX(si.PaddingLeft + si.PaddingRight),
                pb.Height - PtToPixY(si.PaddingTop + si.PaddingBottom));

            xb.AppendFormat(@"
<TextBlock FontFamily=""{0}"" FontSize=""{1}"" Canvas.Left=""{2}"" Canvas.Top=""{3}"" Height=""{4}"" Width=""{5}""",
                si.FontFamily, si.FontSize, r.Left, r.Top, r.Height, r.Width);

            // Set up other text properties
            if (!si.Color.IsEmpty)
            {
                xb.AppendFormat(@" Foreground=""{0}""", HtmlColor(si.Color));
            }
            if (si.FontStyle == FontStyleEnum.Italic)
                xb.Append(@" FontStyle=""Italic""");
            if (si.TextDecoration == TextDecorationEnum.Underline)
                xb.Append(@" TextDecorations=""Underline""");
            // Weights not listed here, such as Normal, add no attribute and keep the default
            // weight.
            switch (si.FontWeight)
            {
                case FontWeightEnum.Lighter:
                    xb.Append(@" FontWeight=""Light""");
                    break;
                case FontWeightEnum.Bold:
                case FontWeightEnum.W700:
                    xb.Append(@" FontWeight=""Bold""");
                    break;
                case FontWeightEnum.Bolder:
                    xb.Append(@" FontWeight=""ExtraBold""");
                    break;
                case FontWeightEnum.W500:
                case FontWeightEnum.W600:
                    xb.Append(@" FontWeight=""SemiBold""");
                    break;
                case FontWeightEnum.W800:
                case FontWeightEnum.W900:
                    xb.Append(@" FontWeight=""Black""");
                    break;
            }
            switch (si.TextAlign)
            {
                case TextAlignEnum.Left:
                    xb.Append(@" TextAlignment=""Left""");
                    break;
                case TextAlignEnum.Center:
                    xb.Append(@" TextAlignment=""Center""");
                    break;
                case TextAlignEnum.Right:
                    xb.Append(@" TextAlignment=""Right""");
                    break;
            }

            switch (si.VerticalAlign)
            {
                case VerticalAlignEnum.Bottom:
                    xb.Append(@" VerticalAlignment=""Bottom""");
                    break;
                case VerticalAlignEnum.Middle:
                    xb.Append(@" VerticalAlignment=""Center""");
                    break;
                case VerticalAlignEnum.Top:
                    xb.Append(@" VerticalAlignment=""Top""");
                    break;
            }
            xb.Append(@" >");

            // Tags are stripped and the rest is XML-escaped, so the text cannot break the
            // surrounding markup.
            xb.Append(System.Security.SecurityElement.Escape(TextUtilities.TagStripper.StripTags(pt.Text)));
            xb.Append(@"</TextBlock>");
        }

        /// <summary>
        /// Renders the image.
        /// </summary>
        /// <param name="pi">The pi.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="pb">The pb.</param>
        void RenderImage(PageImage pi, StringBuilder xb, Rectangle pb)
        {
            Rectangle sr;
            string s;
            string file;
            string stretch;
            StyleInfo si;

            // Ids are Rdl1, Rdl2, and so on from a counter that is never reset. They stay unique
            // within this instance and are the names GetImage accepts.
            s = MakeElementId(pi);
            m_images.Add(s, pi);
            si = pi.SI;

            // AutoSize maps to None and Fit to Fill. FitProportional and every other sizing map to
            // Uniform.
            if (pi.Sizing == ImageSizingEnum.AutoSize)
                stretch = "None";
            else
                if (pi.Sizing == ImageSizingEnum.Fit)
                    stretch = "Fill";
                else
                    if (pi.Sizing == ImageSizingEnum.FitProportional)
                        stretch = "Uniform";
                    else
                        stretch = "Uniform";

            sr = new Rectangle(pb.Left + PtToPixX(si.PaddingLeft),
                pb.Top + PtToPixY(si.PaddingTop),
                pb.Width - PtToPixX(si.PaddingLeft + si.PaddingRight),
                pb.Height - PtToPixY(si.PaddingTop + si.PaddingBottom));

            // The image bytes are written to a file under BaseDirectory combined with
            // ImageDirectory. Path.Combine throws if either directory is null.
            file = TempFileStorage.TempFileWriter.WriteTempFile(System.IO.Path.Combine(BaseDirectory, ImageDirectory), pi.ImageData);
            // Source is the relative path ImageDirectory\name, joined with a backslash.
            file = string.Concat(ImageDirectory, @"\", file);

            xb.AppendFormat(@"
<Image Source=""{0}"" Stretch=""{1}"" Canvas.Left=""{2}"" Canvas.Top=""{3}"" Width=""{4}"" Height=""{5}"" />",
                file, stretch, sr.Left, sr.Top, sr.Width, sr.Height);
        }

        /// <summary>
        /// Background images are not rendered.
        /// </summary>
        /// <param name="pi">The pi.</param>
        /// <param name="si">The si.</param>
        /// <param name="xb">The xb.</param>
        /// <param name="pb">The pb.</param>
        void RenderImage(PageImage pi, StyleInfo si, StringBuilder xb, Rectangle pb)
        {
        }

        string MakeElementId(PageItem pi)
        {
            m_elementCounter++;
            return string.Format(@"Rdl{0}", m_elementCounter);
        }
        private string HtmlColor(System.Drawing.Color c)
        {
            if (c.IsEmpty)
                return @"Transparent";

            // Written as #RRGGBB with alpha dropped. For example, R=255, G=8, B=0 gives #FF0800.
            string s = string.Format(@"#{0}{1}{2}", ToHex(c.R), ToHex(c.G), ToHex(c.B));
            return s;
        }
        private string ToHex(byte c)
        {
            string s = Convert.ToString(c, 16).ToUpperInvariant();

            // Pads single-digit values, so 8 becomes 08.
            if (s.Length <= 1)
                return "0" + s;
            else
                return s;
        }

        private int PtToPixX(float pt)
        {
            // The fraction is truncated, not rounded. For example, 10 pt is 13.33 px, which
            // becomes 13.
            return (int)((double)pt * m_DpiX / m_PointsPerInch);
        }

        private int PtToPixY(float pt)
        {
            return (int)((double)pt * m_DpiY / m_PointsPerInch);
        }

        #endregion

        /// <summary>
        /// Gets the type of the image.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public string GetImageType(string name)
        {
            // Always PNG, matching the re-encoding done in GetImage.
            return @"image/png";
        }

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public byte[] GetImage(string name)
        {
            PageImage pi;
            // Only ids produced by RenderImage on this instance are known; any other name returns
            // null.
            if (!m_images.TryGetValue(name, out pi))
            {
                return null;
            }

            byte[] b;
            Stream strm = null;
            MemoryStream ostrm = null;
            System.Drawing.Image igen = null;
            try
            {
                // because of GDI security we need to unwrap the image as a stream and rewrap it.
                strm = new MemoryStream(pi.ImageData);
                igen = System.Drawing.Image.FromStream(strm);
                // Sets the initial capacity only; the PNG output may be larger or smaller.
                ostrm = new MemoryStream(pi.ImageData.Length);
                igen.Save(ostrm, System.Drawing.Imaging.ImageFormat.Png);
                b = ostrm.ToArray();
            }
            finally
            {
                if (strm != null)
                    strm.Close();
                if (ostrm != null)
                    ostrm.Close();
                if (igen != null)
                    igen.Dispose();
            }

            return b;
        }

        /// <summary>
        /// Compared only through List.Contains, which relies on Equals alone.
        /// </summary>
        private struct BorderLine
        {   // remember lines
            private int m_x1;
            private int m_y1;
            private int m_x2;
            private int m_y2;
            private float m_width;

            public int GetX1()
            {
                return m_x1;
            }

            public void SetX1(int value)
            {
                m_x1 = value;
            }

            public int GetY1()
            {
                return m_y1;
            }

            public void SetY1(int value)
            {
                m_y1 = value;
            }

            public int GetX2()
            {
                return m_x2;
            }

            public void SetX2(int value)
            {
                m_x2 = value;
            }

            public int GetY2()
            {
                return m_y2;
            }

            public void SetY2(int value)
            {
                m_y2 = value;
            }

            public float GetLineWidth()
            {
                return m_width;
            }

            public void SetLineWidth(float value)
            {
                m_width = value;
            }

            /// <summary>
            /// Two lines are equal when they are identical or when they are parallel
            /// vertical or horizontal lines lying one pixel apart.
            /// </summary>
            /// <param name="obj">The object to compare with the current object.</param>
            /// <returns>
            ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
            /// </returns>
            public override bool Equals(object obj)
            {
                if (!(obj is BorderLine))
                    return false;

                BorderLine other = (BorderLine)obj;
                bool same = GetX1() == other.GetX1() && GetY1() == other.GetY1() &&
                    GetX2() == other.GetX2() && GetY2() == other.GetY2() &&
                    GetLineWidth() == other.GetLineWidth();
                // The one-pixel match below ignores width. For example, (10,0)-(10,20) equals
                // (11,0)-(11,20) even when their widths differ.
                if (same)
                    return true;

                // vertical lines
                if (GetX1() == GetX2() && other.GetX1() == other.GetX2())
                {
                    // Vertical lines must also share both Y endpoints in the same order.
                    return Math.Abs(GetX1() - other.GetX1()) == 1 && GetY1() == other.GetY1() && GetY2() == other.GetY2();
                }

                // horizontal lines
                if (GetY1() == GetY2() && other.GetY1() == other.GetY2())
                {
                    return Math.Abs(GetY1() - other.GetY1()) == 1 && GetX1() == other.GetX1() && GetX2() == other.GetX2();
                }

                return false;
            }
        }
    }
}
