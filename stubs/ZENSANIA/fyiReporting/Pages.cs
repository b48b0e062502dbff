// Stand-in for fyiReporting.RDL (the report engine), written from RdlSilverRender's calls:
// the laid-out pages and the items on them, positioned in points.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace fyiReporting.RDL
{
    /// <summary>
    /// The pages of a built report.
    /// </summary>
    public class Pages : ReadOnlyCollection<Page>
    {
        internal Pages(IList<Page> pages, float pageWidth, float pageHeight)
            : base(pages)
        {
            PageWidth = pageWidth;
            PageHeight = pageHeight;
        }

        public float PageWidth { get; private set; }
        public float PageHeight { get; private set; }

        /// <summary>
        /// The graphics used to measure HTML text; none is needed here.
        /// </summary>
        public Graphics G { get; set; }

        /// <summary>
        /// Nothing is cached per page, so there is nothing to release.
        /// </summary>
        public void CleanUp()
        {
        }
    }

    /// <summary>
    /// One page: its items in drawing order.
    /// </summary>
    public class Page : ReadOnlyCollection<PageItem>
    {
        internal Page()
            : base(new List<PageItem>())
        {
        }

        internal void Add(PageItem item)
        {
            Items.Add(item);
        }
    }

    /// <summary>
    /// An item on a page: position and size in points, and its style.
    /// </summary>
    public abstract class PageItem
    {
        public float X { get; internal set; }
        public float Y { get; internal set; }
        public float W { get; internal set; }
        public float H { get; internal set; }
        public StyleInfo SI { get; internal set; }
    }

    /// <summary>
    /// A text box's text.
    /// </summary>
    public class PageText : PageItem
    {
        public string Text { get; internal set; }
    }

    /// <summary>
    /// HTML text, laid out by <see cref="Build"/> into the items it enumerates; the layout produces none.
    /// </summary>
    public class PageTextHtml : PageText, IEnumerable
    {
        public void Build(Graphics g)
        {
        }

        public IEnumerator GetEnumerator()
        {
            return new PageItem[0].GetEnumerator();
        }
    }

    /// <summary>
    /// A line from (X, Y) to (X2, Y2).
    /// </summary>
    public class PageLine : PageItem
    {
        public float X2
        {
            get { return X + W; }
        }

        public float Y2
        {
            get { return Y + H; }
        }
    }

    /// <summary>
    /// An image with its encoded data.
    /// </summary>
    public class PageImage : PageItem
    {
        public byte[] ImageData { get; internal set; }
        public ImageSizingEnum Sizing { get; internal set; }
    }

    /// <summary>
    /// A rectangle (its background; the items inside it are on the page on their own).
    /// </summary>
    public class PageRectangle : PageItem
    {
    }
}
