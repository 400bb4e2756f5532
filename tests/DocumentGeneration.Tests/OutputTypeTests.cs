/*
 * Builds one RTF template through TemplateRun.Build for each output type and opens the result with
 * a reader for that format. The rich-edit engine reads RTF and Word, the Open XML SDK reads docx,
 * and pdftotext and pdfinfo read PDF. The template carries a header, a footer, a centered
 * paragraph, a two-cell table and a picture field, so each test checks that text, layout parts and
 * images survive the writer.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Xunit;

namespace DocumentGeneration.Tests
{
    /// <summary>
    /// One test per output type: each writer's file is opened by its own reader.
    /// </summary>
    public class OutputTypeTests
    {
        /// <summary>
        /// The header repeats Name, the footer and the table's second cell hold the Logo picture,
        /// and \qc centers the first body paragraph.
        /// </summary>
        private const string __TEMPLATE = TemplateRun.RtfStart + @"{\header Head <Name>\par}{\footer Foot <Logo>\par}\qc Name: <Name>\par\pard\trowd\cellx2000\cellx4000\pard\intbl a\cell <Name><Logo>\cell\row\pard end\par}";
        /// <summary>
        /// Body text only: paragraphs and table rows sit on their own lines and the two cells are
        /// split by a tab, while the header and footer are left out and the picture adds no text.
        /// </summary>
        private const string __TEXT = "Name: Ann\r\na\tAnn\r\nend";

        private static byte[] Write(LanvovoDocumentTemplateOutputType AType)
        {
            // Name carries the text Ann; Logo carries no text and an 8 by 6 PNG, whose width of 8
            // the docx test checks.
            return TemplateRun.Build(__TEMPLATE, TemplateRun.Map(new object[] { "Name", 2, 1, "Ann" }, new object[] { "Logo", 3, 1, null, 5, TemplateRun.Png(8, 6) }), AType).FOutputStream.ToArray();
        }

        [Theory]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotRitchText)]
        [InlineData(LanvovoDocumentTemplateOutputType.dtotMicrosoftWord)]
        public void RichTextAndWordAreReadBackByTheEngine(LanvovoDocumentTemplateOutputType AType)
        {
            RichEditDocumentServer vServer = new RichEditDocumentServer();
            vServer.Document.LoadDocument(new MemoryStream(Write(AType)));
            MemoryStream vText = new MemoryStream();
            vServer.SaveDocument(vText, DevExpress.XtraRichEdit.DocumentFormat.PlainText);

            Assert.Equal(__TEXT, System.Text.Encoding.Default.GetString(vText.ToArray()));
            // The template has one section, so Single holds, and its odd header carries the
            // replaced Name.
            SubDocument vHeader = vServer.Document.Sections.Single().BeginUpdateHeader(HeaderFooterType.Odd);
            Assert.Equal("Head Ann\n", vHeader.GetText(vHeader.Range));
            // A range from position 0 with length 1 lies in the first body paragraph, the one the
            // template centers.
            Assert.Equal(ParagraphAlignment.Center, vServer.Document.BeginUpdateParagraphs(vServer.Document.CreateRange(0, 1)).Alignment);
        }

        [Fact]
        public void PlainTextHasParagraphsAndRowsOnLinesAndCellsTabbed()
        {
            Assert.Equal(__TEXT, System.Text.Encoding.Default.GetString(Write(LanvovoDocumentTemplateOutputType.dtotPlainText)));
        }

        [Fact]
        public void WordXIsADocxWithBodyTableHeaderFooterAndPictures()
        {
            using (WordprocessingDocument vDocx = WordprocessingDocument.Open(new MemoryStream(Write(LanvovoDocumentTemplateOutputType.dtotMicrosoftWordX)), false))
            {
                var vBody = vDocx.MainDocumentPart.Document.Body;
                // Elements reads only the body's direct paragraphs, so the table's text is left
                // out here and checked cell by cell below.
                Assert.Equal(new[] { "Name: Ann", "end" }, vBody.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText).ToArray());
                Assert.Equal(new[] { "a", "Ann" }, vBody.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>().Select(c => c.InnerText).ToArray());
                Assert.Equal("Head Ann", vDocx.MainDocumentPart.HeaderParts.Single().Header.InnerText);
                FooterPart vFooter = vDocx.MainDocumentPart.FooterParts.Single();
                // The trailing space stays, while the picture adds no text.
                Assert.Equal("Foot ", vFooter.Footer.InnerText);
                // The picture stands in the table's last cell and in the footer, each with its image in word/media.
                Assert.Single(vBody.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>().Last().Descendants<Drawing>());
                foreach (OpenXmlPart vPart in new OpenXmlPart[] { vDocx.MainDocumentPart, vFooter })
                {
                    Drawing vDrawing = vPart.RootElement.Descendants<Drawing>().Single();
                    // The Blip's embed id is a relationship of the part that holds the drawing, so
                    // it is resolved in that part rather than in the main part.
                    OpenXmlPart vImagePart = vPart.GetPartById(vDrawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single().Embed);
                    MemoryStream vImage = new MemoryStream();
                    vImagePart.GetStream().CopyTo(vImage);
                    Assert.Equal(TemplateRun.Png(8, 6), vImage.ToArray());
                    Assert.StartsWith("/word/media/", vImagePart.Uri.OriginalString);
                    // Open XML sizes are in EMUs, 9525 per pixel at 96 DPI, so 8 pixels give
                    // 76200.
                    Assert.Equal(8 * 9525L, vDrawing.Inline.Extent.Cx.Value);
                }
            }
        }

        [Fact]
        public void PdfIsReadByPdftotextWithHeaderFooterAuthorProducerAndCreator()
        {
            string vFile = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(vFile, Write(LanvovoDocumentTemplateOutputType.dtotPDF));
                string vText = TemplateRun.Run("pdftotext", "\"" + vFile + "\" -");
                // Lines are trimmed and runs of whitespace collapsed, so the gap pdftotext puts
                // between the two cells becomes one space in "a Ann"; the order shows the header
                // before the body and the footer after it.
                Assert.Equal(new[] { "Head Ann", "Name: Ann", "a Ann", "end", "Foot" }, vText.Split('\n').Select(l => Regex.Replace(l.Trim(), @"\s+", " ")).Where(l => l != "").ToArray());
                string vInfo = TemplateRun.Run("pdfinfo", "\"" + vFile + "\"");
                // pdfinfo pads each label with spaces, hence the " +" in the pattern.
                Assert.Matches("Author: +ZendeDor", vInfo);
                Assert.Matches("Creator: +Sysavik®", vInfo);
                Assert.Matches("Producer: +Sysavik®", vInfo);
            }
            finally
            {
                // Deleted in finally so the temporary file is removed even when an assertion
                // fails.
                File.Delete(vFile);
            }
        }
    }
}
