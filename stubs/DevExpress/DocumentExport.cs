// Stand-in for the word-processing engine's exporters: plain text, a real .docx written with the
// DocumentFormat.OpenXml package, and a plain PDF renderer (the text lines of the body, header and
// footer on A4 pages in Helvetica).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using global::DocumentFormat.OpenXml;
using global::DocumentFormat.OpenXml.Packaging;
using System.IO.Packaging;
using W = global::DocumentFormat.OpenXml.Wordprocessing;
using A = global::DocumentFormat.OpenXml.Drawing;
using DW = global::DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = global::DocumentFormat.OpenXml.Drawing.Pictures;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraRichEdit.API.Native
{
    internal static class DocumentExport
    {
        /// <summary>
        /// The positions of field codes, which show only their results.
        /// </summary>
        private static bool[] Hidden(SubDocument ADocument)
        {
            bool[] vHidden = new bool[ADocument.Length];
            foreach (Field vField in ADocument.FFields)
            {
                for (int i = vField.CodeRange.Start.FPos; i < vField.CodeRange.End.FPos; i++)
                {
                    vHidden[i] = true;
                }
            }
            return vHidden;
        }

        /// <summary>
        /// Paragraphs and rows on lines of their own, cells separated by tabs.
        /// </summary>
        public static string PlainText(SubDocument ADocument)
        {
            bool[] vHidden = Hidden(ADocument);
            StringBuilder vText = new StringBuilder();
            for (int i = 0; i < ADocument.Length; i++)
            {
                DocumentItem vItem = ADocument.FItems[i];
                TableCell vCell = vItem.Owner as TableCell;
                if (vHidden[i] || vItem.Ch == DocumentItem.ObjectMark)
                {
                    continue;
                }
                if (vCell != null)
                {
                    vText.Append(vCell == vCell.Row.LastCell ? "" : "\t");
                }
                else if (vItem.Owner is TableRow || vItem.Ch == DocumentItem.ParagraphMark)
                {
                    vText.Append("\r\n");
                }
                else
                {
                    vText.Append(vItem.Ch);
                }
            }
            string vResult = vText.ToString();
            return vResult.EndsWith("\r\n") ? vResult.Substring(0, vResult.Length - 2) : vResult;
        }

        public static byte[] Docx(Document ADocument)
        {
            MemoryStream vStream = new MemoryStream();
            using (Package vZip = Package.Open(vStream, FileMode.Create))
            using (WordprocessingDocument vPackage = WordprocessingDocument.Create(vZip, WordprocessingDocumentType.Document))
            {
                MainDocumentPart vMain = vPackage.AddMainDocumentPart();
                // Field codes are hidden and bookmarks are not written, so each field reaches the
                // .docx as the plain text of its result and no bookmarks appear. DevExpress keeps
                // both fields and bookmarks in its OpenXML export.
                W.Body vBody = new W.Body(Blocks(ADocument, 0, ADocument.Length, Hidden(ADocument), vZip.GetPart(vMain.Uri)));
                W.SectionProperties vSection = new W.SectionProperties();
                foreach (KeyValuePair<HeaderFooterType, SubDocument> vPart in ADocument.FSection.FHeaders)
                {
                    HeaderPart vHeader = vMain.AddNewPart<HeaderPart>();
                    vHeader.Header = new W.Header(Blocks(vPart.Value, 0, vPart.Value.Length, Hidden(vPart.Value), vZip.GetPart(vHeader.Uri)));
                    vSection.Append(new W.HeaderReference { Type = PartType(vPart.Key), Id = vMain.GetIdOfPart(vHeader) });
                }
                foreach (KeyValuePair<HeaderFooterType, SubDocument> vPart in ADocument.FSection.FFooters)
                {
                    FooterPart vFooter = vMain.AddNewPart<FooterPart>();
                    vFooter.Footer = new W.Footer(Blocks(vPart.Value, 0, vPart.Value.Length, Hidden(vPart.Value), vZip.GetPart(vFooter.Uri)));
                    vSection.Append(new W.FooterReference { Type = PartType(vPart.Key), Id = vMain.GetIdOfPart(vFooter) });
                }
                vBody.Append(vSection);
                vMain.Document = new W.Document(vBody);
            }
            return vStream.ToArray();
        }

        private static W.HeaderFooterValues PartType(HeaderFooterType AType)
        {
            return AType == HeaderFooterType.First ? W.HeaderFooterValues.First : AType == HeaderFooterType.Even ? W.HeaderFooterValues.Even : W.HeaderFooterValues.Default;
        }

        /// <summary>
        /// The paragraphs and tables between two positions, as Word elements; the pictures' images
        /// are related to APart.
        /// </summary>
        private static List<OpenXmlElement> Blocks(SubDocument ADocument, int AStart, int AEnd, bool[] AHidden, PackagePart APart)
        {
            List<OpenXmlElement> vBlocks = new List<OpenXmlElement>();
            int vPos = AStart;
            while (vPos < AEnd)
            {
                Table vTable = ADocument.FTables.FirstOrDefault(t => t.StartPos == vPos && t.EndPos <= AEnd);
                if (vTable != null)
                {
                    W.Table vWordTable = new W.Table(new W.TableProperties(new W.TableBorders(new W.InsideHorizontalBorder { Val = W.BorderValues.Single }, new W.InsideVerticalBorder { Val = W.BorderValues.Single })));
                    // The grid that merged cells span: as many columns as the widest row covers.
                    vWordTable.Append(new W.TableGrid(Enumerable.Range(0, vTable.FRows.Max(r => r.FCells.Sum(c => c.FColumnSpan))).Select(i => new W.GridColumn())));
                    foreach (TableRow vRow in vTable.FRows)
                    {
                        vWordTable.Append(new W.TableRow(vRow.FCells.Select(c => new W.TableCell(new OpenXmlElement[] { new W.TableCellProperties(new W.GridSpan { Val = c.FColumnSpan }) }.Concat(Blocks(ADocument, c.StartPos, c.EndPos + 1, AHidden, APart))))));
                    }
                    vBlocks.Add(vWordTable);
                    vPos = vTable.EndPos;
                    continue;
                }
                int vEnd = vPos;
                while (vEnd < AEnd && !ADocument.FItems[vEnd].IsParagraphEnd)
                {
                    vEnd++;
                }
                W.Paragraph vParagraph = new W.Paragraph();
                if (vEnd < AEnd && ADocument.FItems[vEnd].Alignment != ParagraphAlignment.Left)
                {
                    W.JustificationValues[] vValues = { W.JustificationValues.Left, W.JustificationValues.Right, W.JustificationValues.Center, W.JustificationValues.Both };
                    vParagraph.Append(new W.ParagraphProperties(new W.Justification { Val = vValues[(int)ADocument.FItems[vEnd].Alignment] }));
                }
                StringBuilder vText = new StringBuilder();
                for (int i = vPos; i < vEnd; i++)
                {
                    Shape vShape = ADocument.FItems[i].Owner as Shape;
                    if (AHidden[i])
                    {
                        continue;
                    }
                    if (vShape == null)
                    {
                        vText.Append(ADocument.FItems[i].Ch);
                        continue;
                    }
                    vParagraph.Append(TextRun(vText.ToString()), PictureRun(vShape, APart));
                    vText.Clear();
                }
                vParagraph.Append(TextRun(vText.ToString()));
                vBlocks.Add(vParagraph);
                vPos = vEnd + 1;
            }
            return vBlocks;
        }

        private static W.Run TextRun(string AText)
        {
            W.Run vRun = new W.Run();
            string[] vParts = AText.Split('\t');
            for (int i = 0; i < vParts.Length; i++)
            {
                if (i > 0)
                {
                    vRun.Append(new W.TabChar());
                }
                vRun.Append(new W.Text(vParts[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
            return vRun;
        }

        /// <summary>
        /// An inline picture at the shape's size (pixels at 96 dpi, 9525 EMU each), its image in
        /// word/media with a relationship from APart (the package's own image parts go to /media).
        /// </summary>
        private static W.Run PictureRun(Shape AShape, PackagePart APart)
        {
            uint vId = (uint)APart.Package.GetParts().Count(p => p.Uri.OriginalString.StartsWith("/word/media/")) + 1;
            PackagePart vImage = APart.Package.CreatePart(new System.Uri("/word/media/image" + vId + (AShape.FImage.IsPng ? ".png" : ".jpeg"), System.UriKind.Relative), AShape.FImage.IsPng ? "image/png" : "image/jpeg");
            using (Stream vStream = vImage.GetStream())
            {
                vStream.Write(AShape.FImage.FBytes, 0, AShape.FImage.FBytes.Length);
            }
            string vRelationship = APart.CreateRelationship(vImage.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", "rIdImage" + vId).Id;
            long vWidth = (long)(AShape.Size.Width * 9525);
            long vHeight = (long)(AShape.Size.Height * 9525);
            PIC.Picture vPicture = new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = vId, Name = "Picture " + vId }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = vRelationship }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = vWidth, Cy = vHeight }), new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle }));
            return new W.Run(new W.Drawing(new DW.Inline(
                new DW.Extent { Cx = vWidth, Cy = vHeight },
                new DW.DocProperties { Id = vId, Name = "Picture " + vId },
                new A.Graphic(new A.GraphicData(vPicture) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))));
        }

        /// <summary>
        /// The document's plain text lines, cells a tab apart, cut at 90 characters.
        /// </summary>
        private static List<string> Lines(SubDocument ADocument)
        {
            List<string> vLines = new List<string>();
            foreach (string vLine in PlainText(ADocument).Replace("\t", "    ").Split(new[] { "\r\n" }, System.StringSplitOptions.None))
            {
                for (int i = 0; i == 0 || i < vLine.Length; i += 90)
                {
                    vLines.Add(vLine.Substring(i, System.Math.Min(90, vLine.Length - i)));
                }
            }
            return vLines;
        }

        /// <summary>
        /// A small PDF: the body's text lines on A4 pages in Helvetica, each page with the header's
        /// lines at its top and the footer's at its bottom, with the options' author, producer and
        /// application.
        /// </summary>
        public static byte[] Pdf(Document ADocument, PdfDocumentOptions AOptions)
        {
            List<string> vLines = Lines(ADocument);
            SubDocument vPart;
            // Only the Odd header and footer reach the PDF, on every page. First-page and
            // even-page parts are left out, whereas DevExpress lays each one out on its own pages.
            List<string> vHeader = ADocument.FSection.FHeaders.TryGetValue(HeaderFooterType.Odd, out vPart) ? Lines(vPart) : new List<string>();
            List<string> vFooter = ADocument.FSection.FFooters.TryGetValue(HeaderFooterType.Odd, out vPart) ? Lines(vPart) : new List<string>();
            const int __LINES_PER_PAGE = 52;
            int vBodyLines = System.Math.Max(1, __LINES_PER_PAGE - vHeader.Count - vFooter.Count);
            int vPageCount = (vLines.Count + vBodyLines - 1) / vBodyLines;
            List<string> vObjects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, vPageCount).Select(i => (5 + 2 * i) + " 0 R")) + "] /Count " + vPageCount + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Author " + PdfString(AOptions.Author) + " /Producer " + PdfString(AOptions.Producer) + " /Creator " + PdfString(AOptions.Application) + " >>",
            };
            for (int vPage = 0; vPage < vPageCount; vPage++)
            {
                // Pages hold plain text lines only. Pictures are dropped, tables lose their
                // borders and layout, and the text is not wrapped by width, unlike the DevExpress
                // PDF export, which renders the laid-out document.
                List<string> vPageLines = vHeader.Concat(vLines.Skip(vPage * vBodyLines).Take(vBodyLines)).ToList();
                vPageLines.AddRange(Enumerable.Repeat("", System.Math.Max(0, __LINES_PER_PAGE - vFooter.Count - vPageLines.Count)).Concat(vFooter));
                string vContent = "BT /F1 11 Tf 14 TL 56 786 Td\n" + string.Concat(vPageLines.Select(l => PdfString(l) + " Tj T*\n")) + "ET";
                vObjects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (6 + 2 * vPage) + " 0 R >>");
                vObjects.Add("<< /Length " + vContent.Length + " >>\nstream\n" + vContent + "\nendstream");
            }
            StringBuilder vPdf = new StringBuilder("%PDF-1.4\n");
            List<int> vOffsets = new List<int>();
            for (int i = 0; i < vObjects.Count; i++)
            {
                vOffsets.Add(vPdf.Length);
                vPdf.Append((i + 1) + " 0 obj\n" + vObjects[i] + "\nendobj\n");
            }
            int vXref = vPdf.Length;
            vPdf.Append("xref\n0 " + (vObjects.Count + 1) + "\n0000000000 65535 f \n");
            vOffsets.ForEach(o => vPdf.Append(o.ToString("D10") + " 00000 n \n"));
            vPdf.Append("trailer\n<< /Size " + (vObjects.Count + 1) + " /Root 1 0 R /Info 4 0 R >>\nstartxref\n" + vXref + "\n%%EOF\n");
            return vPdf.ToString().Select(c => (byte)c).ToArray();
        }

        /// <summary>
        /// A literal string in single-byte characters; what Latin-1 cannot hold becomes '?'.
        /// </summary>
        private static string PdfString(string AText)
        {
            StringBuilder vText = new StringBuilder("(");
            foreach (char vChar in AText ?? "")
            {
                if (vChar == '(' || vChar == ')' || vChar == '\\')
                {
                    vText.Append('\\');
                }
                vText.Append(vChar < 256 ? vChar : '?');
            }
            return vText.Append(")").ToString();
        }
    }
}
