// Stand-in for fyiReporting.RDL (the report engine), written from RdlSilverRender's calls:
// parses an RDL report definition and lays its body items out on pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace fyiReporting.RDL
{
    /// <summary>
    /// Reads an RDL report definition.
    /// </summary>
    public class RDLParser
    {
        private readonly string m_rdl;

        public RDLParser(string rdl)
        {
            m_rdl = rdl;
        }

        /// <summary>
        /// Parses the definition. Malformed XML throws; XML that is not a report gives a report with an error.
        /// </summary>
        public Report Parse()
        {
            return new Report(XDocument.Parse(m_rdl).Root);
        }
    }

    /// <summary>
    /// A parsed report: page settings, body items, embedded images and data sets.
    /// </summary>
    public class Report
    {
        private static readonly Regex FieldValue = new Regex(@"^\s*=\s*Fields!(\w+)\.Value\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex QuotedValue = new Regex("^\\s*=\\s*\"(.*)\"\\s*$", RegexOptions.Singleline);
        private readonly List<string> m_errors = new List<string>();
        private readonly Dictionary<string, byte[]> m_images = new Dictionary<string, byte[]>();
        private readonly XElement m_body;
        private readonly float m_width, m_height, m_left, m_top, m_bottom;

        internal Report(XElement root)
        {
            DataSets = new DataSets();
            m_body = root.Name.LocalName == "Report" ? RdlXml.Child(root, "Body") : null;
            if (m_body == null)
            {
                m_errors.Add("The definition is not an RDL report: a Report element with a Body is expected.");
                ErrorMaxSeverity = 8;
                return;
            }
            m_width = RdlXml.Points(RdlXml.Text(root, "PageWidth"), 612);
            m_height = RdlXml.Points(RdlXml.Text(root, "PageHeight"), 792);
            m_left = RdlXml.Points(RdlXml.Text(root, "LeftMargin"), 0);
            m_top = RdlXml.Points(RdlXml.Text(root, "TopMargin"), 0);
            m_bottom = RdlXml.Points(RdlXml.Text(root, "BottomMargin"), 0);
            foreach (XElement image in RdlXml.Children(RdlXml.Child(root, "EmbeddedImages"), "EmbeddedImage"))
            {
                m_images[(string)image.Attribute("Name") ?? ""] = Convert.FromBase64String(RdlXml.Text(image, "ImageData") ?? "");
            }
        }

        public string Name { get; set; }
        public DataSets DataSets { get; private set; }
        public int ErrorMaxSeverity { get; private set; }

        public IList ErrorItems
        {
            get { return m_errors; }
        }

        public void ErrorReset()
        {
            m_errors.Clear();
            ErrorMaxSeverity = 0;
        }

        /// <summary>
        /// Data comes only from <see cref="DataSet.SetData"/>; there are no queries to run.
        /// </summary>
        public void RunGetData(IDictionary parameters)
        {
        }

        /// <summary>
        /// Lays the body out; data-bound text boxes repeat per row and flow onto further pages.
        /// </summary>
        public Pages BuildPages()
        {
            List<Page> pages = new List<Page> { new Page() };
            AddItems(pages, RdlXml.Child(m_body, "ReportItems"), m_left, m_top);
            return new Pages(pages, m_width, m_height);
        }

        private void AddItems(List<Page> pages, XElement items, float left, float top)
        {
            foreach (XElement e in RdlXml.Children(items, null))
            {
                float x = left + RdlXml.Points(RdlXml.Text(e, "Left"), 0), y = top + RdlXml.Points(RdlXml.Text(e, "Top"), 0);
                float w = RdlXml.Points(RdlXml.Text(e, "Width"), 0), h = RdlXml.Points(RdlXml.Text(e, "Height"), 0);
                StyleInfo si = new StyleInfo(RdlXml.Child(e, "Style"), e.Name.LocalName == "Line");
                string value = RdlXml.Text(e, "Value") ?? "";
                byte[] data;
                // Only Textbox, Line, Rectangle and Image items are laid out, and an image only
                // when it is Embedded; any other item, such as a Table, List or Matrix, is skipped
                // without an error, whereas fyiReporting renders those data regions.
                switch (e.Name.LocalName)
                {
                    case "Textbox":
                        AddText(pages, value, x, y, w, h, si);
                        break;
                    case "Line":
                        pages[0].Add(Place(new PageLine(), x, y, w, h, si));
                        break;
                    case "Rectangle":
                        pages[0].Add(Place(new PageRectangle(), x, y, w, h, si));
                        AddItems(pages, RdlXml.Child(e, "ReportItems"), x, y);
                        break;
                    case "Image":
                        if (RdlXml.Text(e, "Source") == "Embedded" && m_images.TryGetValue(value.Trim(), out data))
                        {
                            ImageSizingEnum sizing = RdlXml.Enum(RdlXml.Text(e, "Sizing"), ImageSizingEnum.AutoSize);
                            pages[0].Add(Place(new PageImage { ImageData = data, Sizing = sizing }, x, y, w, h, si));
                        }
                        break;
                }
            }
        }

        private void AddText(List<Page> pages, string value, float x, float y, float w, float h, StyleInfo si)
        {
            Match field = FieldValue.Match(value);
            if (!field.Success)
            {
                Match quoted = QuotedValue.Match(value);
                pages[0].Add(Place(new PageText { Text = quoted.Success ? quoted.Groups[1].Value : value }, x, y, w, h, si));
                return;
            }
            // Field-bound text reads the data set named MyDataSet whatever its item declares, and
            // it repeats once per row onto further pages. fyiReporting takes rows from the data
            // set that a data region names and repeats rows only inside such regions.
            DataTable table = DataSets["MyDataSet"].Table;
            string column = field.Groups[1].Value;
            float top = y;
            for (int row = 0, page = 0; table != null && row < table.Rows.Count; row++, y += h)
            {
                if (y + h > m_height - m_bottom && y > top)
                {
                    if (++page == pages.Count)
                        pages.Add(new Page());
                    y = top;
                }
                object cell = table.Columns.Contains(column) ? table.Rows[row][column] : null;
                pages[page].Add(Place(new PageText { Text = Convert.ToString(cell, CultureInfo.CurrentCulture) }, x, y, w, h, si));
            }
        }

        private static T Place<T>(T item, float x, float y, float w, float h, StyleInfo si) where T : PageItem
        {
            item.X = x;
            item.Y = y;
            item.W = w;
            item.H = h;
            item.SI = si;
            return item;
        }
    }

    /// <summary>
    /// The report's data sets by name; a name is created on first access.
    /// </summary>
    public class DataSets
    {
        private readonly Dictionary<string, DataSet> m_sets = new Dictionary<string, DataSet>(StringComparer.OrdinalIgnoreCase);

        public DataSet this[string name]
        {
            get
            {
                DataSet set;
                if (!m_sets.TryGetValue(name, out set))
                    m_sets[name] = set = new DataSet();
                return set;
            }
        }
    }

    /// <summary>
    /// One data set, filled by the caller.
    /// </summary>
    public class DataSet
    {
        internal DataTable Table { get; private set; }

        public void SetData(DataTable table)
        {
            Table = table;
        }
    }

    /// <summary>
    /// Reads RDL elements by local name, so any schema namespace works.
    /// </summary>
    internal static class RdlXml
    {
        private static readonly Regex Size = new Regex(@"^\s*([-+]?\d*\.?\d+)\s*(in|cm|mm|pt|pc)\s*$", RegexOptions.IgnoreCase);
        private static readonly Dictionary<string, float> Units = new Dictionary<string, float>
        {
            { "in", 72 }, { "cm", 72 / 2.54f }, { "mm", 72 / 25.4f }, { "pt", 1 }, { "pc", 12 }
        };

        internal static IEnumerable<XElement> Children(XElement e, string name)
        {
            return e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(c => name == null || c.Name.LocalName == name);
        }

        internal static XElement Child(XElement e, string name)
        {
            return Children(e, name).FirstOrDefault();
        }

        internal static string Text(XElement e, string name)
        {
            XElement child = Child(e, name);
            return child == null ? null : child.Value;
        }

        /// <summary>
        /// A size such as "8.5in", "21cm", "210mm", "595pt" or "10pc" in points; <paramref name="fallback"/> when absent or invalid.
        /// </summary>
        internal static float Points(string size, float fallback)
        {
            Match m = size == null ? Match.Empty : Size.Match(size);
            if (!m.Success)
                return fallback;
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * Units[m.Groups[2].Value.ToLowerInvariant()];
        }

        internal static T Enum<T>(string value, T fallback) where T : struct
        {
            T parsed;
            return value != null && System.Enum.TryParse(value.Trim(), true, out parsed) && System.Enum.IsDefined(typeof(T), parsed) ? parsed : fallback;
        }
    }
}
