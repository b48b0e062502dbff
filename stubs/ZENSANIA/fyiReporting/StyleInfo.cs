// Stand-in for fyiReporting.RDL (the report engine), written from RdlSilverRender's calls:
// the style of a report item, read from its Style element.
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace fyiReporting.RDL
{
    /// <summary>
    /// The style values of a report item; colours are empty and sizes are in points.
    /// </summary>
    public class StyleInfo
    {
        internal StyleInfo(XElement style, bool line)
        {
            Color = ToColor(RdlXml.Text(style, "Color"), Color.Empty);
            BackgroundColor = ToColor(RdlXml.Text(style, "BackgroundColor"), Color.Empty);
            BackgroundGradientType = RdlXml.Enum(RdlXml.Text(style, "BackgroundGradientType"), BackgroundGradientTypeEnum.None);
            BackgroundGradientEndColor = ToColor(RdlXml.Text(style, "BackgroundGradientEndColor"), Color.Empty);
            FontFamily = RdlXml.Text(style, "FontFamily") ?? "Arial";
            FontSize = RdlXml.Points(RdlXml.Text(style, "FontSize"), 10);
            FontStyle = RdlXml.Enum(RdlXml.Text(style, "FontStyle"), FontStyleEnum.Normal);
            FontWeight = RdlXml.Enum(Regex.Replace(RdlXml.Text(style, "FontWeight") ?? "", @"^\s*(\d)", "W$1"), FontWeightEnum.Normal);
            TextDecoration = RdlXml.Enum(RdlXml.Text(style, "TextDecoration"), TextDecorationEnum.None);
            TextAlign = RdlXml.Enum(RdlXml.Text(style, "TextAlign"), TextAlignEnum.General);
            VerticalAlign = RdlXml.Enum(RdlXml.Text(style, "VerticalAlign"), VerticalAlignEnum.Top);
            BorderStyleEnum borderStyle = line ? BorderStyleEnum.Solid : BorderStyleEnum.None;
            BColorLeft = ToColor(Side(style, "BorderColor", "Left"), Color.Black);
            BColorRight = ToColor(Side(style, "BorderColor", "Right"), Color.Black);
            BColorTop = ToColor(Side(style, "BorderColor", "Top"), Color.Black);
            BColorBottom = ToColor(Side(style, "BorderColor", "Bottom"), Color.Black);
            BStyleLeft = RdlXml.Enum(Side(style, "BorderStyle", "Left"), borderStyle);
            BStyleRight = RdlXml.Enum(Side(style, "BorderStyle", "Right"), borderStyle);
            BStyleTop = RdlXml.Enum(Side(style, "BorderStyle", "Top"), borderStyle);
            BStyleBottom = RdlXml.Enum(Side(style, "BorderStyle", "Bottom"), borderStyle);
            BWidthLeft = RdlXml.Points(Side(style, "BorderWidth", "Left"), 1);
            BWidthRight = RdlXml.Points(Side(style, "BorderWidth", "Right"), 1);
            BWidthTop = RdlXml.Points(Side(style, "BorderWidth", "Top"), 1);
            BWidthBottom = RdlXml.Points(Side(style, "BorderWidth", "Bottom"), 1);
            PaddingLeft = RdlXml.Points(RdlXml.Text(style, "PaddingLeft"), 0);
            PaddingRight = RdlXml.Points(RdlXml.Text(style, "PaddingRight"), 0);
            PaddingTop = RdlXml.Points(RdlXml.Text(style, "PaddingTop"), 0);
            PaddingBottom = RdlXml.Points(RdlXml.Text(style, "PaddingBottom"), 0);
        }

        public Color Color { get; private set; }
        public Color BackgroundColor { get; private set; }
        public BackgroundGradientTypeEnum BackgroundGradientType { get; private set; }
        public Color BackgroundGradientEndColor { get; private set; }

        public string FontFamily { get; private set; }
        public float FontSize { get; private set; }
        public FontStyleEnum FontStyle { get; private set; }
        public FontWeightEnum FontWeight { get; private set; }
        public TextDecorationEnum TextDecoration { get; private set; }
        public TextAlignEnum TextAlign { get; private set; }
        public VerticalAlignEnum VerticalAlign { get; private set; }
        public Color BColorLeft { get; private set; }
        public Color BColorRight { get; private set; }
        public Color BColorTop { get; private set; }
        public Color BColorBottom { get; private set; }
        public BorderStyleEnum BStyleLeft { get; private set; }
        public BorderStyleEnum BStyleRight { get; private set; }
        public BorderStyleEnum BStyleTop { get; private set; }
        public BorderStyleEnum BStyleBottom { get; private set; }
        public float BWidthLeft { get; private set; }
        public float BWidthRight { get; private set; }
        public float BWidthTop { get; private set; }
        public float BWidthBottom { get; private set; }
        public float PaddingLeft { get; private set; }
        public float PaddingRight { get; private set; }
        public float PaddingTop { get; private set; }
        public float PaddingBottom { get; private set; }

        /// <summary>
        /// Background images are not supported: always null.
        /// </summary>
        public PageImage BackgroundImage
        {
            // In fyiReporting, StyleInfo carries a PageImage here when the style sets a background
            // image; this stub never does.
            get { return null; }
        }
        /// <summary>
        /// One side of a border setting (e.g. BorderColor/Left), else its Default.
        /// </summary>
        private static string Side(XElement style, string setting, string side)
        {
            XElement border = RdlXml.Child(style, setting);
            return RdlXml.Text(border, side) ?? RdlXml.Text(border, "Default");
        }

        /// <summary>
        /// A named colour or #RRGGBB; <paramref name="fallback"/> when absent or not a colour, empty when transparent.
        /// </summary>
        private static Color ToColor(string value, Color fallback)
        {
            try
            {
                Color c = string.IsNullOrWhiteSpace(value) ? fallback : ColorTranslator.FromHtml(value.Trim());
                return c.A == 0 ? Color.Empty : c;
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }

    /// <summary>How a background gradient runs.</summary>
    public enum BackgroundGradientTypeEnum
    {
        None, LeftRight, TopBottom, Center, DiagonalLeft, DiagonalRight, HorizontalCenter, VerticalCenter
    }

    /// <summary>The style of a border or line.</summary>
    public enum BorderStyleEnum
    {
        None, Dotted, Dashed, Solid, Double, Groove, Ridge, Inset, WindowInset, Outset
    }

    /// <summary>Normal or italic text.</summary>
    public enum FontStyleEnum
    {
        Normal, Italic
    }

    /// <summary>The weight of text.</summary>
    public enum FontWeightEnum
    {
        Normal, Lighter, Bold, Bolder, W100, W200, W300, W400, W500, W600, W700, W800, W900
    }

    /// <summary>The decoration of text.</summary>
    public enum TextDecorationEnum
    {
        None, Underline, Overline, LineThrough
    }

    /// <summary>The horizontal alignment of text.</summary>
    public enum TextAlignEnum
    {
        General, Left, Center, Right
    }

    /// <summary>The vertical alignment of text.</summary>
    public enum VerticalAlignEnum
    {
        Top, Middle, Bottom
    }

    /// <summary>How an image fits its box.</summary>
    public enum ImageSizingEnum
    {
        AutoSize, Fit, FitProportional, Clip
    }
}
