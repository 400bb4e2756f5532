/*
 * Each test fills a small template through TemplateRun and compares the written output, and in
 * some tests the underlying rich edit document, with the expected result. A data row is an array
 * of field name, id, parent id, text and, optionally, type and file bytes. The parent id links a
 * row to the repeat or bookmark row it belongs to, and top-level fields use parent 1. Most tests
 * write plain text, where paragraphs end in CRLF and table cells are separated by tabs; others
 * check RTF and XML output.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DevExpress.XtraRichEdit.API.Native;
using Xunit;

namespace DocumentGeneration.Tests
{
    /// <summary>
    /// One test per template rule: an RTF template filled through the loader, the builder and the
    /// plain text writer.
    /// </summary>
    public class TemplateRuleTests
    {
        /// <summary>
        /// TYP codes: the test below shows that rows of type 4 under one name are joined with a
        /// comma, and that type 11 text is inserted as RTF.
        /// </summary>
        private const int __LINKS = 4;
        private const int __LONG_TEXT = 11;

        [Fact]
        public void PlainTagTakesTextJoinedLinksRichTextAndPicture()
        {
            // Photo uses type 5 with bytes in VFIL; Missing has no row, so its tag is replaced by
            // nothing.
            LanvovoDocument vDocument = TemplateRun.Build(TemplateRun.RtfStart + @"Name: <Name>\par Links: <Links>\par Rich: <Notes>\par <Photo>\par Gone: <Missing>.\par}", TemplateRun.Map(
                new object[] { "Name", 2, 1, "Ann" },
                new object[] { "Links", 3, 1, "Alpha", __LINKS },
                new object[] { "Links", 4, 1, "Beta", __LINKS },
                new object[] { "Notes", 5, 1, @"{\rtf1\ansi first\par second}", __LONG_TEXT },
                new object[] { "Photo", 6, 1, null, 5, TemplateRun.Png(8, 6) }));

            string vText = Encoding.Default.GetString(vDocument.FOutputStream.ToArray());
            // The inserted rich text brings its own paragraph break, and the picture's paragraph
            // shows up as an empty line.
            Assert.Equal("Name: Ann\r\nLinks: Alpha, Beta\r\nRich: first\r\nsecond\r\n\r\nGone: .", vText);
            Shape vPicture = vDocument.InternalDocument().Shapes.Get(vDocument.InternalDocument().Range).Single();
            // OriginalSize is the 8 by 6 size written into the PNG header by Png.
            Assert.Equal(new SizeF(8, 6), vPicture.OriginalSize);
            Assert.Equal(TextWrappingType.InLineWithText, vPicture.TextWrapping);
        }

        [Fact]
        public void ConditionBlocksKeepOrDropTheirContent()
        {
            // <+X> blocks stay only when X has data and <-X> blocks only when it has none: Has has
            // data and None has none, so the four blocks give "has yes", nothing, "no none",
            // nothing.
            string vText = TemplateRun.Text(@"<+Has>has <Has><+Has>|<+None>none<+None>|<-None>no none<-None>|<-Has>no has<-Has>\par", new object[] { "Has", 2, 1, "yes" });

            Assert.Equal("has yes||no none|", vText);
        }

        [Fact]
        public void RepeatInParagraphsCopiesTheBlockPerRow()
        {
            // Name rows 20 and 21 have the two Items rows (10 and 11) as parents, so each copy of
            // the block takes the name of its own row.
            string vText = TemplateRun.Text(@"Items: <#Items>[<Name>]<#Items>.\par",
                new object[] { "Items", 10, 1, "x" }, new object[] { "Items", 11, 1, "x" },
                new object[] { "Name", 20, 10, "A" }, new object[] { "Name", 21, 11, "B" });

            Assert.Equal("Items: [A][B].", vText);
        }

        [Fact]
        public void RepeatInOneCellOfSeveralColumnsRepeatsOnlyThatCell()
        {
            // The repeat lies inside the first cell, so only that cell's text repeats; the tab
            // separates it from the fixed second cell.
            string vText = TemplateRun.Text(@"\trowd\cellx2000\cellx4000\pard\intbl <#Items><Name>;<#Items>\cell fixed\cell\row\pard end\par",
                new object[] { "Items", 10, 1, "x" }, new object[] { "Items", 11, 1, "x" },
                new object[] { "Name", 20, 10, "A" }, new object[] { "Name", 21, 11, "B" });

            Assert.Equal("A;B;\tfixed\r\nend", vText);
        }

        [Fact]
        public void RepeatOverOneRowAddsARowPerDataRow()
        {
            // The markers span both cells of one row, so that row is copied once per Items row
            // while the heading row stays single.
            string vText = TemplateRun.Text(@"\trowd\cellx2000\cellx4000\pard\intbl Name\cell Price\cell\row\trowd\cellx2000\cellx4000\pard\intbl <#Items><Name>\cell <Price><#Items>\cell\row\pard end\par",
                new object[] { "Items", 10, 1, "x" }, new object[] { "Items", 11, 1, "x" },
                new object[] { "Name", 20, 10, "A" }, new object[] { "Price", 21, 10, "1" },
                new object[] { "Name", 22, 11, "B" }, new object[] { "Price", 23, 11, "2" });

            Assert.Equal("Name\tPrice\r\nA\t1\r\nB\t2\r\nend", vText);
        }

        [Fact]
        public void RepeatOverSeveralRowsCopiesTheRowGroupPerDataRow()
        {
            string vRow = @"\trowd\cellx2000\cellx4000\pard\intbl ";
            // The markers open in the second row's first cell and close in the third row's second
            // cell, so rows two and three are copied together: A a over 1, then B b over 2.
            string vText = TemplateRun.Text(vRow + @"Head\cell \cell\row" + vRow + @"<#Items><Name>\cell <Code>\cell\row" + vRow + @"<Price>\cell <#Items>\cell\row\pard end\par",
                new object[] { "Items", 10, 1, "x" }, new object[] { "Items", 11, 1, "x" },
                new object[] { "Name", 20, 10, "A" }, new object[] { "Code", 21, 10, "a" }, new object[] { "Price", 22, 10, "1" },
                new object[] { "Name", 23, 11, "B" }, new object[] { "Code", 24, 11, "b" }, new object[] { "Price", 25, 11, "2" });

            Assert.Equal("Head\t\r\nA\ta\r\n1\t\r\nB\tb\r\n2\t\r\nend", vText);
        }

        [Fact]
        public void RepeatedRowsWithAMergedCellKeepTheMerge()
        {
            // Three Lines rows (10 to 12), each the parent of one Item and one Quantity.
            object[][] vData = { new object[] { "Lines", 10, 1, "x" }, new object[] { "Lines", 11, 1, "x" }, new object[] { "Lines", 12, 1, "x" },
                new object[] { "Item", 20, 10, "Papier" }, new object[] { "Quantity", 21, 10, "500" }, new object[] { "Item", 22, 11, "Tinte" },
                new object[] { "Quantity", 23, 11, "2" }, new object[] { "Item", 24, 12, "Stift" }, new object[] { "Quantity", 25, 12, "7" } };
            string vRow = @"\trowd\cellx2000\cellx4000\cellx6000\pard\intbl ";
            // \clmgf and \clmrg merge the first two cells, so the row shows two cells in plain
            // text.
            string vMergedRow = @"\trowd\clmgf\cellx2000\clmrg\cellx4000\cellx6000\pard\intbl ";
            string vOneRow = @"\pard Before\par " + vRow + @"Item\cell Note\cell Qty\cell\row" + vMergedRow + @"<#Lines><Item>\cell\pard\intbl\cell\pard\intbl <Quantity><#Lines>\cell\row\pard After\par";
            // Here the block spans the merged row and a plain three-cell row, so each item yields
            // an Item line and a Qty line.
            string vTwoRows = vMergedRow + @"<#Lines>Item: <Item>\cell\pard\intbl\cell\pard\intbl x\cell\row" + vRow + @"Qty:\cell\pard\intbl\cell\pard\intbl <Quantity><#Lines>\cell\row\pard After\par";

            Assert.Equal("Before\r\nItem\tNote\tQty\r\nPapier\t500\r\nTinte\t2\r\nStift\t7\r\nAfter", TemplateRun.Text(vOneRow, vData));
            Assert.Equal("Item: Papier\tx\r\nQty:\t\t500\r\nItem: Tinte\tx\r\nQty:\t\t2\r\nItem: Stift\tx\r\nQty:\t\t7\r\nAfter", TemplateRun.Text(vTwoRows, vData));
            // The RTF form of the one-row template must carry the merge on all three copied rows
            // and keep no Lines marker.
            string vRtf = Encoding.Default.GetString(TemplateRun.Build(TemplateRun.RtfStart + vOneRow + "}", TemplateRun.Map(vData), LanvovoDocumentTemplateOutputType.dtotRitchText).FOutputStream.ToArray());
            Assert.Equal(3, Regex.Matches(vRtf, @"\\clmgf\\cellx\d+\\clmrg\\cellx").Count);
            Assert.DoesNotContain("Lines", vRtf);
        }

        [Fact]
        public void NestedRepeatsTakeTheirParentsRows()
        {
            string vText = TemplateRun.Text(@"<#Orders>Order <No>: <#Lines><Item>,<#Lines>;<#Orders>\par",
                new object[] { "Orders", 10, 1, "x" }, new object[] { "Orders", 11, 1, "x" },
                new object[] { "No", 12, 10, "1" }, new object[] { "No", 13, 11, "2" },
                new object[] { "Lines", 20, 10, "x" }, new object[] { "Lines", 21, 10, "x" }, new object[] { "Lines", 22, 11, "x" },
                new object[] { "Item", 30, 20, "p" }, new object[] { "Item", 31, 21, "q" }, new object[] { "Item", 32, 22, "r" });

            Assert.Equal("Order 1: p,q,;Order 2: r,;", vText);
        }

        [Fact]
        public void LabelledBookmarkFillsAGridAndLaterBookmarksStillFill()
        {
            // Person:NEXT in the second cell takes the next Person row: A and B fill the first
            // grid row, C begins a new one with an empty second cell, and the Title bookmark after
            // the table still gets its text.
            string vText = TemplateRun.Text(@"\trowd\cellx2000\cellx4000\pard\intbl {\*\bkmkstart Person}<Name>{\*\bkmkend Person}\cell Person:NEXT\cell\row\pard {\*\bkmkstart Title}title{\*\bkmkend Title}\par",
                new object[] { "Person", 10, 1, "x" }, new object[] { "Person", 11, 1, "x" }, new object[] { "Person", 12, 1, "x" },
                new object[] { "Name", 20, 10, "A" }, new object[] { "Name", 21, 11, "B" }, new object[] { "Name", 22, 12, "C" },
                new object[] { "Title", 30, 1, "Report" });

            Assert.Equal("A\tB\r\nC\t\r\nReport", vText);
        }

        [Fact]
        public void PlainBookmarkTakesTextOrPictureAndIsDeletedWithoutData()
        {
            // A 20 by 20 picture set to 300 by 300 twips sits inside the Logo bookmark.
            string vPicture = @"{\pict\pngblip\picwgoal300\pichgoal300 " + string.Concat(TemplateRun.Png(20, 20).Select(b => b.ToString("x2"))) + "}";
            LanvovoDocument vDocument = TemplateRun.Build(TemplateRun.RtfStart + @"{\*\bkmkstart Title}title{\*\bkmkend Title}|{\*\bkmkstart Logo}" + vPicture + @"{\*\bkmkend Logo}|{\*\bkmkstart Gone}gone{\*\bkmkend Gone}|\par}", TemplateRun.Map(
                new object[] { "Title", 2, 1, "Report" },
                new object[] { "Logo", 3, 1, null, 5, TemplateRun.Png(40, 10) }));

            // Title's text is replaced, Logo now holds a picture, which adds no plain text, and
            // Gone has no data, so its content is deleted.
            Assert.Equal("Report|||", Encoding.Default.GetString(vDocument.FOutputStream.ToArray()));
            Shape vLogo = vDocument.InternalDocument().Shapes.Get(vDocument.InternalDocument().Range).Single();
            Assert.Equal(new SizeF(40, 10), vLogo.OriginalSize);
            // Size is twice OriginalSize here: 40 by 10 becomes 80 by 20.
            Assert.Equal(new SizeF(80, 20), vLogo.Size);
        }

        [Fact]
        public void MergeFieldBecomesATagAndIsFilled()
        {
            // The MERGEFIELD instruction names the field, and its shown result is not kept in the
            // output.
            string vText = TemplateRun.Text(@"Dear {\field{\*\fldinst  MERGEFIELD Customer \\* MERGEFORMAT }{\fldrslt \u171?Customer\u187?}},\par", new object[] { "Customer", 2, 1, "ACME" });

            Assert.Equal("Dear ACME,", vText);
        }

        [Fact]
        public void HeaderAndFooterAreFilled()
        {
            // \footerf is the first-page footer, so the section gets a First footer but no Odd
            // one.
            LanvovoDocument vDocument = TemplateRun.Build(TemplateRun.RtfStart + @"{\header <Company> header <#Items>[<Name>]<#Items>\par}{\footerf first <Company>\par}Body <Company>\par}", TemplateRun.Map(new object[] { "Company", 2, 1, "ACME" },
                new object[] { "Items", 10, 1, "x" }, new object[] { "Items", 11, 1, "x" }, new object[] { "Name", 20, 10, "A" }, new object[] { "Name", 21, 11, "B" }));

            Section vSection = vDocument.InternalDocument().Sections.Single();
            SubDocument vHeader = vSection.BeginUpdateHeader(HeaderFooterType.Odd);
            SubDocument vFooter = vSection.BeginUpdateFooter(HeaderFooterType.First);
            // GetText ends the paragraph with \n, unlike the CRLF of the plain text writer.
            Assert.Equal("ACME header [A][B]\n", vHeader.GetText(vHeader.Range));
            Assert.Equal("first ACME\n", vFooter.GetText(vFooter.Range));
            Assert.False(vSection.HasFooter(HeaderFooterType.Odd));
        }

        [Fact]
        public void DateFieldIsWrittenInTheRequestCulture()
        {
            // Both the current and the UI culture are restored to this value in finally, so a
            // culture set while building for language 1031 cannot reach other tests.
            CultureInfo vCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                LanvovoDocument vDocument = TemplateRun.Build(TemplateRun.RtfStart + @"{\field{\*\fldinst DATE \\@ ""d MMMM yyyy""}{\fldrslt 1 January 2000}}\par}", TemplateRun.Map(), LanvovoDocumentTemplateOutputType.dtotPlainText, 1031);

                // The DATE field is recomputed: its stored "1 January 2000" becomes today in de-DE
                // with the field's own format.
                Assert.Equal(DateTime.Today.ToString("d MMMM yyyy", new CultureInfo("de-DE")), Encoding.Default.GetString(vDocument.FOutputStream.ToArray()));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = vCulture;
                Thread.CurrentThread.CurrentUICulture = vCulture;
            }
        }

        [Fact]
        public void XmlOutputFillsSquareBracketTags()
        {
            // XML templates use square-bracket tags; the ampersand in the value comes out
            // unchanged, as the assertion shows.
            LanvovoDocument vDocument = TemplateRun.Build("<order>\n  <name>[Name]</name>\n  <lines>[#Lines]<line>[Item]</line>[#Lines]</lines>\n</order>", TemplateRun.Map(
                new object[] { "Name", 2, 1, "Ann & Bob" },
                new object[] { "Lines", 10, 1, "x" }, new object[] { "Lines", 11, 1, "x" },
                new object[] { "Item", 20, 10, "p" }, new object[] { "Item", 21, 11, "q" }), LanvovoDocumentTemplateOutputType.dtotXML);

            // The output is read as UTF-8, and the template's LF line breaks come out as CRLF.
            Assert.Equal("<order>\r\n  <name>Ann & Bob</name>\r\n  <lines><line>p</line><line>q</line></lines>\r\n</order>", Encoding.UTF8.GetString(vDocument.FOutputStream.ToArray()));
        }
    }
}
