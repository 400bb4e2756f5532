// Stand-in for the word-processing engine's exporters: plain text, a real .docx written with the
// DocumentFormat.OpenXml package, and a plain PDF renderer (the body's text lines on A4 pages in
// Helvetica).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using global::DocumentFormat.OpenXml;
using global::DocumentFormat.OpenXml.Packaging;
using W = global::DocumentFormat.OpenXml.Wordprocessing;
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
            using (WordprocessingDocument vPackage = WordprocessingDocument.Create(vStream, WordprocessingDocumentType.Document))
            {
                MainDocumentPart vMain = vPackage.AddMainDocumentPart();
                W.Body vBody = new W.Body(Blocks(ADocument, 0, ADocument.Length, Hidden(ADocument)));
                W.SectionProperties vSection = new W.SectionProperties();
                foreach (KeyValuePair<HeaderFooterType, SubDocument> vPart in ADocument.FSection.FHeaders)
                {
                    HeaderPart vHeader = vMain.AddNewPart<HeaderPart>();
                    vHeader.Header = new W.Header(Blocks(vPart.Value, 0, vPart.Value.Length, Hidden(vPart.Value)));
                    vSection.Append(new W.HeaderReference { Type = PartType(vPart.Key), Id = vMain.GetIdOfPart(vHeader) });
                }
                foreach (KeyValuePair<HeaderFooterType, SubDocument> vPart in ADocument.FSection.FFooters)
                {
                    FooterPart vFooter = vMain.AddNewPart<FooterPart>();
                    vFooter.Footer = new W.Footer(Blocks(vPart.Value, 0, vPart.Value.Length, Hidden(vPart.Value)));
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
        /// The paragraphs and tables between two positions, as Word elements.
        /// </summary>
        private static List<OpenXmlElement> Blocks(SubDocument ADocument, int AStart, int AEnd, bool[] AHidden)
        {
            List<OpenXmlElement> vBlocks = new List<OpenXmlElement>();
            int vPos = AStart;
            while (vPos < AEnd)
            {
                Table vTable = ADocument.FTables.FirstOrDefault(t => t.StartPos == vPos && t.EndPos <= AEnd);
                if (vTable != null)
                {
                    W.Table vWordTable = new W.Table(new W.TableProperties(new W.TableBorders(new W.InsideHorizontalBorder { Val = W.BorderValues.Single }, new W.InsideVerticalBorder { Val = W.BorderValues.Single })));
                    foreach (TableRow vRow in vTable.FRows)
                    {
                        vWordTable.Append(new W.TableRow(vRow.FCells.Select(c => new W.TableCell(new OpenXmlElement[] { new W.TableCellProperties(new W.GridSpan { Val = c.FColumnSpan }) }.Concat(Blocks(ADocument, c.StartPos, c.EndPos + 1, AHidden))))));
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
                string vText = new string(Enumerable.Range(vPos, vEnd - vPos).Where(i => !AHidden[i] && ADocument.FItems[i].Ch != DocumentItem.ObjectMark).Select(i => ADocument.FItems[i].Ch).ToArray());
                W.Run vRun = new W.Run();
                string[] vParts = vText.Split('\t');
                for (int i = 0; i < vParts.Length; i++)
                {
                    if (i > 0)
                    {
                        vRun.Append(new W.TabChar());
                    }
                    vRun.Append(new W.Text(vParts[i]) { Space = SpaceProcessingModeValues.Preserve });
                }
                vParagraph.Append(vRun);
                vBlocks.Add(vParagraph);
                vPos = vEnd + 1;
            }
            return vBlocks;
        }

        /// <summary>
        /// A small PDF: the body's text lines on A4 pages in Helvetica, with the options' author,
        /// producer and application.
        /// </summary>
        public static byte[] Pdf(Document ADocument, PdfDocumentOptions AOptions)
        {
            List<string> vLines = new List<string>();
            foreach (string vLine in PlainText(ADocument).Replace("\t", "    ").Split(new[] { "\r\n" }, System.StringSplitOptions.None))
            {
                for (int i = 0; i == 0 || i < vLine.Length; i += 90)
                {
                    vLines.Add(vLine.Substring(i, System.Math.Min(90, vLine.Length - i)));
                }
            }
            const int __LINES_PER_PAGE = 52;
            int vPageCount = (vLines.Count + __LINES_PER_PAGE - 1) / __LINES_PER_PAGE;
            List<string> vObjects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, vPageCount).Select(i => (5 + 2 * i) + " 0 R")) + "] /Count " + vPageCount + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Author " + PdfString(AOptions.Author) + " /Producer " + PdfString(AOptions.Producer) + " /Creator " + PdfString(AOptions.Application) + " >>",
            };
            for (int vPage = 0; vPage < vPageCount; vPage++)
            {
                string vContent = "BT /F1 11 Tf 14 TL 56 786 Td\n" + string.Concat(vLines.Skip(vPage * __LINES_PER_PAGE).Take(__LINES_PER_PAGE).Select(l => PdfString(l) + " Tj T*\n")) + "ET";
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
