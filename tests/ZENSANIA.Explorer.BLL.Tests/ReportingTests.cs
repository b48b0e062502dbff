/*
 * Renders small RDL reports to XAML pages and checks coordinates, paging, image files, the zip
 * package and error handling. RDL sizes are in points and the expected XAML values are in pixels
 * at 4/3 per point: 18pt appears as 24, 144pt as 192 and 72pt as 96. Some tests go through the
 * report service, which loads a definition stored by name with Store and fills it from an entity
 * type and condition, a service method or a passed list. Others drive RdlSilverRender directly
 * with an RDL string and a data object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Metadatas;
using ZENSANIA.Reporting;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>Report rendering: Reporting.ReportService, RdlSilverRender and its temp images.</summary>
    public class ReportingTests
    {
        /// <summary>
        /// One text box bound to the Name field, 18pt from the top and 18pt high. Each data row
        /// therefore lands one 24 pixel step lower: the first at 24, the second at 48.
        /// </summary>
        private const string Rows = "<Textbox><Value>=Fields!Name.Value</Value><Left>36pt</Left><Top>18pt</Top><Width>72pt</Width><Height>18pt</Height></Textbox>";
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>
        /// Wraps the report items in a page 144 points wide and 72 high. The head argument adds
        /// elements such as embedded images ahead of the body.
        /// </summary>
        private static string Rdl(string items, string head = "")
        {
            return "<Report><PageWidth>144pt</PageWidth><PageHeight>72pt</PageHeight>" + head + "<Body><ReportItems>" + items + "</ReportItems></Body></Report>";
        }

        /// <summary>
        /// The expected TextBlock for the Rows text box. Left 36pt is 48 pixels, height 18pt is 24
        /// and width 72pt is 96; only the top and the text vary.
        /// </summary>
        private static string Text(int top, string text)
        {
            return "Canvas.Left=\"48\" Canvas.Top=\"" + top + "\" Height=\"24\" Width=\"96\" VerticalAlignment=\"Top\" >" + text + "</TextBlock>";
        }

        /// <summary>
        /// Serializes the RDL into ReportMetadata.Define and stores it as a report. The returned
        /// name is what tests put in RdlXamlRoot.Name so the service can look the definition up.
        /// </summary>
        private static string Store(string rdl)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(ReportMetadata)).Serialize(writer, new ReportMetadata { Define = rdl });
            string name = Id();
            Service<IReportManageService>().UpdateReport(new Report { Guid = Id(), Name = name, Metadata = writer.ToString() });
            return name;
        }

        private static ZENSANIA.Reporting.IReportService Reports()
        {
            return Service<ZENSANIA.Reporting.IReportService>();
        }

        /// <summary>
        /// Builds a renderer over a one-column table of rows N1 to Nn. The report also has a
        /// full-width line at 66pt (88 pixels) and a red 36 by 12 point rectangle (48 by 16
        /// pixels).
        /// </summary>
        private static RdlSilverRender Render(int rows)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            for (int i = 1; i <= rows; i++)
                table.Rows.Add("N" + i);
            string items = Rows + "<Line><Top>66pt</Top><Width>144pt</Width></Line>"
                + "<Rectangle><Width>36pt</Width><Height>12pt</Height><Style><BackgroundColor>#FF0000</BackgroundColor></Style></Rectangle>";
            return new RdlSilverRender { SourceRdl = Rdl(items), DataObject = table };
        }

        [Fact]
        public void GetXamlRendersTheRowsOfAnSqlConditionAtTheirRdlPositions()
        {
            string a = Id(), b = Id();
            new Account { LoginID = a, Name = "Ann" }.Insert();
            new Account { LoginID = b, Name = "Bob" }.Insert();
            // TData names the entity type and Condition filters its rows, so only the two accounts
            // inserted here are rendered, at successive row positions.
            RdlXamlRoot result = Reports().GetXaml(new RdlXamlRoot { Name = Store(Rdl(Rows)), TData = "ZENSANIA.Explorer.Entities.Account, ZENSANIA.Explorer.BLL", Condition = "LoginID IN ('" + a + "', '" + b + "')" });
            Assert.Equal(1, result.PageCount);
            Assert.Equal(144, result.PageWidth);
            Assert.Contains(Text(24, "Ann"), result.Pages.Single());
            Assert.Contains(Text(48, "Bob"), result.Pages[0]);
        }

        [Fact]
        public void GetXamlRendersWhatAServiceMethodReturnsAndRefusesANonList()
        {
            string role = Id(), login = Id();
            Service<IAccountService>().UpdateAccount(new Account { LoginID = login, Name = "Cid" }, "pw", new List<string> { role }, new List<ACL>());
            RdlXamlRoot request = new RdlXamlRoot { Name = Store(Rdl(Rows)), TService = "ZENSANIA.Explorer.BLL.Contracts.IAccountService, ZENSANIA.Explorer.BLL", Method = "GetAccounts" };
            // GetAccounts is called on the account service with the role as its argument, and the
            // account given that role is rendered.
            Assert.Contains(Text(24, "Cid"), Reports().GetXaml(request, new List<object> { role }).Pages.Single());
            request.Method = "VerifyPassword";
            // A method whose result is not a list is refused with exactly this message.
            Assert.Equal("这个方法没有返回列表对象！", Assert.Throws<Exception>(() => Reports().GetXaml(request, new List<object> { login, "pw" })).Message);
            request.TService = "ZENSANIA.Explorer.BLL.IMakeCertParameters, ZENSANIA.Explorer.BLL";
            request.Method = "get_CertFileName";
            // A type that is not a service interface is refused; here the method is a property
            // getter.
            Assert.Equal("这不是一个服务接口！", Assert.Throws<Exception>(() => Reports().GetXaml(request, new List<object>())).Message);
        }

        [Fact]
        public void GetXamlGivesANoticePageForAnUnknownReportAndAPageWithoutRowsForNoRows()
        {
            // An unknown report name still yields one page, carrying a notice instead of throwing.
            Assert.Contains("未找到报表定义", Reports().GetXaml(new RdlXamlRoot { Name = Id(), TData = "Account", Condition = "1 = 0" }).Pages.Single());
            RdlXamlRoot result = Reports().GetXaml(new RdlXamlRoot { Name = Store(Rdl(Rows)), TData = "Account", Condition = "1 = 0" });
            // A stored report whose condition matches no rows gives one page with no text blocks.
            Assert.DoesNotContain("TextBlock", result.Pages.Single());
        }

        [Fact]
        public void GetXamlOfAListWritesItsImagesAsTempFilesServedByGetImageAndOldOnesAreCleaned()
        {
            // An old file is placed in the image directory and backdated two hours. The renderer's
            // cleanup of old temp images is expected to delete it.
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportImages"), old = Path.Combine(directory, Id() + ".png");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-2));
            string rdl = Rdl(Rows + "<Image><Source>Embedded</Source><Value>logo</Value><Sizing>Fit</Sizing><Width>12pt</Width><Height>12pt</Height></Image>",
                "<EmbeddedImages><EmbeddedImage Name=\"logo\"><ImageData>" + Png + "</ImageData></EmbeddedImage></EmbeddedImages>");
            // The rows are passed in as a list, so no TData, TService or Method is needed.
            string page = Reports().GetXaml(new RdlXamlRoot { Name = Store(rdl) }, new List<Account> { new Account { LoginID = Id(), Name = "Dee" } }).Pages.Single();
            Assert.Contains(Text(24, "Dee"), page);
            // The 12pt embedded image is written as a numbered png under ReportImages and
            // referenced at 16 by 16 pixels.
            Match image = Regex.Match(page, "<Image Source=\"ReportImages\\\\(image\\d+\\.png)\" Stretch=\"Fill\" Canvas.Left=\"0\" Canvas.Top=\"0\" Width=\"16\" Height=\"16\" />");
            Assert.True(image.Success, page);
            // The temp file must hold exactly the base64-decoded embedded image data.
            Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(Path.Combine(directory, image.Groups[1].Value)));
            RdlSilverRender render = new RdlSilverRender { SourceRdl = rdl, BaseDirectory = AppDomain.CurrentDomain.BaseDirectory, ImageDirectory = "ReportImages" };
            render.GetXamlList();
            // After GetXamlList, GetImage returns the rendered image's bytes under the key Rdl1.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, render.GetImage("Rdl1").Take(4));
            // The cleanup can finish after rendering returns, so the test polls for up to about
            // five seconds (50 times 100 ms) before asserting the old file is gone.
            for (int i = 0; i < 50 && File.Exists(old); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void GetXamlListFlowsRowsOntoASecondPageAndDrawsLinesAndRectangles()
        {
            // The page is 96 pixels high. Rows at 24, 48 and 72 fit, while a fourth would start at
            // 96 and overflow, so N4 moves to page two at the first row position, 24.
            RdlSilverRender render = Render(4);
            List<string> pages = render.GetXamlList();
            Assert.Equal(2, render.PageCount);
            Assert.Equal(144, render.PageWidth);
            Assert.Contains(Text(24, "N1"), pages[0]);
            Assert.Contains(Text(72, "N3"), pages[0]);
            // The 66pt line is drawn at y 88 across the full 192 pixel width.
            Assert.Contains("<Line X1=\"0\" Y1=\"88\" X2=\"192\" Y2=\"88\" StrokeThickness=\"1\" Stroke=\"#000000\" />", pages[0]);
            // Carriage returns are stripped so the multi-line rectangle markup matches whatever
            // line ending the renderer writes.
            Assert.Contains("<Rectangle Canvas.Left=\"0\" Canvas.Top=\"0\" Height=\"16\" Width=\"48\">\n<Rectangle.Fill>\n    <SolidColorBrush Color=\"#FF0000\" />", pages[0].Replace("\r", ""));
            Assert.Contains(Text(24, "N4"), pages[1]);
            // A lazily evaluated sequence of entities, rather than a DataTable or list, is also
            // accepted as data.
            Assert.Contains(Text(24, "Eve"), new RdlSilverRender { SourceRdl = Rdl(Rows), DataObject = new[] { new Account { Name = "Eve" } }.Select(a => a) }.GetXaml(1));
        }

        [Fact]
        public void GetXamlOfAPageGivesThatPageClampedToTheFirstAndLast()
        {
            RdlSilverRender render = Render(4);
            // Pages are numbered from 1. Page 0 gives the first page, and 9, past the two pages,
            // gives the last.
            string second = render.GetXaml(2);
            Assert.Contains(Text(24, "N4"), second);
            Assert.Contains(Text(24, "N1"), render.GetXaml(0));
            Assert.Equal(second, render.GetXaml(9));
        }

        [Fact]
        public void GetZipHoldsEachPageAndTheResourceDictionary()
        {
            // GetZip returns zip bytes holding one XAML file per page plus resource.xaml, in that
            // entry order.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(Render(4).GetZip())))
            {
                Assert.Equal(new[] { "page1.xaml", "page2.xaml", "resource.xaml" }, zip.Entries.Select(e => e.FullName));
                Func<string, string> read = name => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                Assert.Contains(Text(24, "N4"), read("page2.xaml"));
                string resource = read("resource.xaml");
                // The resource dictionary carries the page count and the page size in pixels:
                // 144pt wide is 192 and 72pt high is 96.
                Assert.Contains("\"RdlPageCount\">2<", resource);
                Assert.Contains("\"RdlPageWidth\">192<", resource);
                Assert.Contains("\"RdlPageHeight\">96<", resource);
            }
        }

        [Fact]
        public void PaddingShrinksATextBoxWithinItsBounds()
        {
            string box = "<Textbox><Value>P</Value><Width>72pt</Width><Height>18pt</Height><Style><PaddingLeft>6pt</PaddingLeft><PaddingRight>6pt</PaddingRight><PaddingTop>3pt</PaddingTop><PaddingBottom>3pt</PaddingBottom></Style></Textbox>";
            // Padding moves and shrinks the box. Left 6pt and top 3pt give a position of 8 and 4.
            // The 72pt width less 12pt of padding gives 96 - 16 = 80, and the 18pt height less 6pt
            // gives 24 - 8 = 16.
            Assert.Contains("Canvas.Left=\"8\" Canvas.Top=\"4\" Height=\"16\" Width=\"80\"", new RdlSilverRender { SourceRdl = Rdl(box) }.GetXaml(1));
        }

        [Fact]
        public void TextIsEscapedAndAMiddleAlignedTextBoxIsCentred()
        {
            string box = "<Textbox><Value>=Fields!Name.Value</Value><Style><VerticalAlign>Middle</VerticalAlign></Style></Textbox>";
            // The ampersand in the field value comes out as &amp; so the XAML stays well formed,
            // and a Middle vertical align maps to Center.
            Assert.Contains("VerticalAlignment=\"Center\" >A&amp;B</TextBlock>", new RdlSilverRender { SourceRdl = Rdl(box), DataObject = new List<Account> { new Account { Name = "A&B" } } }.GetXaml(1));
        }

        [Fact]
        public void MalformedOrNonReportRdlFillsErrorsAndGivesNoPages()
        {
            RdlSilverRender render = new RdlSilverRender { SourceRdl = "not xml" };
            // Input that is not XML fills Errors, and each output call returns null instead of
            // throwing.
            Assert.Null(render.GetXamlList());
            Assert.StartsWith("RDL declaration is not valid", render.Errors.First());
            Assert.Null(render.GetXaml(1));
            Assert.Null(render.GetZip());
            render = new RdlSilverRender { SourceRdl = "<Other/>" };
            Assert.Null(render.GetXamlList());
            // Well-formed XML whose root is not Report gives exactly one error.
            Assert.StartsWith("The definition is not an RDL report", render.Errors.Single());
        }
    }
}
