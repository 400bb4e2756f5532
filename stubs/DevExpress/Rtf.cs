// Stand-in for the word-processing engine's rich text reader and writer: a subset of RTF (text,
// paragraphs, tables with merged cells, bookmarks, fields, PNG and JPEG pictures, headers and
// footers, alignment); every other group and control word is skipped. What it writes it reads back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DevExpress.XtraRichEdit.API.Native
{
    internal class RtfReader
    {
        private static readonly string[] FSkippedGroups = { "fonttbl", "colortbl", "stylesheet", "info", "listtable", "listoverridetable", "nonshppict", "shp", "filetbl", "revtbl" };

        private class State
        {
            public SubDocument Target;
            public string Destination = "";
            public StringBuilder Buffer;
            public int[] Field;
            public bool InTable;
            public ParagraphAlignment Alignment;
            public int UnicodeSkip = 1;
            public int PictureWidth;
            public int PictureHeight;

            public State Copy()
            {
                return (State)MemberwiseClone();
            }
        }

        private class TableContext
        {
            public Table Table;
            public TableRow Row;
            public List<int> CellX = new List<int>();
            // For each cellx, whether it is merged into the cell before it (\clmrg).
            public List<bool> Merged = new List<bool>();
            public bool PendingMerge;
            public int CellIndex;
        }

        private Document FDocument;
        private string FText;
        private int FPos;
        private State FState;
        private Stack<State> FStack = new Stack<State>();
        private int FSkipChars;
        private bool FOptionalDestination;
        private Dictionary<SubDocument, TableContext> FTables = new Dictionary<SubDocument, TableContext>();
        private Dictionary<string, int> FBookmarkStarts = new Dictionary<string, int>();
        private Encoding FCodePage;

        public RtfReader(Document ADocument)
        {
            FDocument = ADocument;
            try
            {
                FCodePage = Encoding.GetEncoding(1252);
            }
            catch (Exception)
            {
                FCodePage = Encoding.GetEncoding(28591);
            }
        }

        public void Read(string AText)
        {
            FText = AText;
            FPos = 0;
            FDocument.FItems.Clear();
            FState = new State { Target = FDocument };
            FTables[FDocument] = new TableContext();
            while (FPos < FText.Length)
            {
                char vChar = FText[FPos++];
                if (vChar == '{')
                {
                    FStack.Push(FState);
                    FState = FState.Copy();
                }
                else if (vChar == '}')
                {
                    EndGroup();
                }
                else if (vChar == '\\')
                {
                    ReadControl();
                }
                else if (vChar != '\r' && vChar != '\n')
                {
                    AddChar(vChar);
                }
            }
            foreach (SubDocument vTarget in FTables.Keys)
            {
                if (vTarget.FItems.Count == 0 || vTarget.FItems[vTarget.FItems.Count - 1].Ch != DocumentItem.ParagraphMark)
                {
                    vTarget.FItems.Add(new DocumentItem(DocumentItem.ParagraphMark) { Alignment = FState.Alignment });
                }
            }
        }

        private void EndGroup()
        {
            if (FStack.Count == 0)
            {
                return;
            }
            State vEnding = FState;
            FState = FStack.Pop();
            SubDocument vTarget = vEnding.Target;
            if (vEnding.Buffer != null && vEnding.Buffer != FState.Buffer)
            {
                string vText = vEnding.Buffer.ToString().Trim();
                if (vEnding.Destination == "bkmkstart")
                {
                    FBookmarkStarts[vText] = vTarget.Length;
                }
                else if (vEnding.Destination == "bkmkend" && FBookmarkStarts.ContainsKey(vText))
                {
                    int vStart = FBookmarkStarts[vText];
                    vTarget.FBookmarks.Add(new Bookmark(vText, vTarget.CreateRange(vStart, vTarget.Length - vStart)));
                }
                else if (vEnding.Destination == "pict")
                {
                    AddPicture(vEnding);
                }
            }
            if (vEnding.Destination == "fldinst" && FState.Destination != "fldinst" && vEnding.Field != null)
            {
                vEnding.Field[1] = vTarget.Length;
            }
            if (vEnding.Field != null && vEnding.Field != FState.Field)
            {
                int vSeparator = vEnding.Field[1] >= 0 ? vEnding.Field[1] : vEnding.Field[0];
                vTarget.AddField(vEnding.Field[0], vSeparator, vTarget.Length);
            }
        }

        private void AddPicture(State AState)
        {
            string vHex = new string(AState.Buffer.ToString().Where(Uri.IsHexDigit).ToArray());
            byte[] vBytes = new byte[vHex.Length / 2];
            for (int i = 0; i < vBytes.Length; i++)
            {
                vBytes[i] = byte.Parse(vHex.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            Shape vShape = new Shape(new DocumentImageSource { FBytes = vBytes });
            if (AState.PictureWidth > 0 && AState.PictureHeight > 0)
            {
                vShape.Size = new System.Drawing.SizeF(AState.PictureWidth / 15f, AState.PictureHeight / 15f);
            }
            AddItem(new DocumentItem(DocumentItem.ObjectMark, vShape));
        }

        private void ReadControl()
        {
            if (FPos >= FText.Length)
            {
                return;
            }
            char vChar = FText[FPos++];
            if (!char.IsLetter(vChar))
            {
                switch (vChar)
                {
                    case '\\':
                    case '{':
                    case '}':
                        AddChar(vChar);
                        break;
                    case '~':
                        AddChar('\u00A0');
                        break;
                    case '_':
                        AddChar('-');
                        break;
                    case '*':
                        FOptionalDestination = true;
                        break;
                    case '\'':
                        if (FPos + 2 <= FText.Length)
                        {
                            byte vByte = byte.Parse(FText.Substring(FPos, 2), NumberStyles.HexNumber);
                            FPos += 2;
                            AddChar(FCodePage.GetString(new[] { vByte })[0]);
                        }
                        break;
                    case '\r':
                    case '\n':
                        ControlWord("par", null);
                        break;
                }
                return;
            }
            int vStart = FPos - 1;
            while (FPos < FText.Length && char.IsLetter(FText[FPos]))
            {
                FPos++;
            }
            string vWord = FText.Substring(vStart, FPos - vStart);
            int vParamStart = FPos;
            if (FPos < FText.Length && FText[FPos] == '-')
            {
                FPos++;
            }
            while (FPos < FText.Length && char.IsDigit(FText[FPos]))
            {
                FPos++;
            }
            int? vParam = FPos > vParamStart && FText[FPos - 1] != '-' ? int.Parse(FText.Substring(vParamStart, FPos - vParamStart)) : (int?)null;
            if (FPos < FText.Length && FText[FPos] == ' ')
            {
                FPos++;
            }
            ControlWord(vWord, vParam);
        }

        private void StartDestination(string ADestination)
        {
            FState.Destination = ADestination;
            FState.Buffer = new StringBuilder();
        }

        private void ControlWord(string AWord, int? AParam)
        {
            bool vOptional = FOptionalDestination;
            FOptionalDestination = false;
            if (FState.Destination == "skip")
            {
                return;
            }
            switch (AWord)
            {
                case "bkmkstart":
                case "bkmkend":
                case "pict":
                    StartDestination(AWord);
                    return;
                case "fldinst":
                    FState.Destination = AWord;
                    return;
                case "field":
                    FState.Field = new[] { FState.Target.Length, -1 };
                    return;
                case "fldrslt":
                case "shppict":
                    return;
                case "header":
                case "headerr":
                case "headerl":
                case "headerf":
                case "footer":
                case "footerr":
                case "footerl":
                case "footerf":
                    StartPart(AWord);
                    return;
            }
            if (vOptional || FSkippedGroups.Contains(AWord))
            {
                FState.Destination = "skip";
                return;
            }
            TableContext vTable = FTables[FState.Target];
            // Control words not listed below, such as \emdash, \bullet or \lquote, add nothing
            // here, so their characters are lost. The DevExpress reader turns them into text.
            switch (AWord)
            {
                case "par":
                // This reader treats \line as a paragraph end. DevExpress reads it as a line break
                // inside the same paragraph.
                case "line":
                    AddItem(new DocumentItem(DocumentItem.ParagraphMark) { Alignment = FState.Alignment });
                    break;
                case "tab":
                    AddChar('\t');
                    break;
                case "u":
                    if (AParam.HasValue)
                    {
                        AddChar((char)(AParam.Value < 0 ? AParam.Value + 65536 : AParam.Value));
                        FSkipChars = FState.UnicodeSkip;
                    }
                    break;
                case "uc":
                    FState.UnicodeSkip = AParam ?? 1;
                    break;
                case "pard":
                    FState.InTable = false;
                    FState.Alignment = ParagraphAlignment.Left;
                    break;
                case "intbl":
                    FState.InTable = true;
                    break;
                case "ql":
                    FState.Alignment = ParagraphAlignment.Left;
                    break;
                case "qc":
                    FState.Alignment = ParagraphAlignment.Center;
                    break;
                case "qr":
                    FState.Alignment = ParagraphAlignment.Right;
                    break;
                case "qj":
                    FState.Alignment = ParagraphAlignment.Justify;
                    break;
                case "trowd":
                    vTable.CellX.Clear();
                    vTable.Merged.Clear();
                    break;
                case "clmrg":
                    vTable.PendingMerge = true;
                    break;
                case "cellx":
                    vTable.CellX.Add(AParam ?? 0);
                    vTable.Merged.Add(vTable.PendingMerge);
                    vTable.PendingMerge = false;
                    break;
                case "picwgoal":
                    FState.PictureWidth = AParam ?? 0;
                    break;
                case "pichgoal":
                    FState.PictureHeight = AParam ?? 0;
                    break;
                case "cell":
                    FState.InTable = true;
                    EnsureRow(vTable);
                    if (vTable.CellIndex < vTable.Merged.Count && vTable.Merged[vTable.CellIndex] && vTable.Row.FCells.Count > 0)
                    {
                        // Merged into the cell before: that cell covers one more column and keeps
                        // this cell's content.
                        TableCell vMerged = vTable.Row.LastCell;
                        vMerged.FColumnSpan++;
                        FState.Target.FItems.Remove(vMerged.FEnd);
                        FState.Target.FItems.Add(vMerged.FEnd);
                    }
                    else
                    {
                        TableCell vCell = new TableCell(vTable.Row);
                        vTable.Row.FCells.Add(vCell);
                        vCell.FEnd.Alignment = FState.Alignment;
                        FState.Target.FItems.Add(vCell.FEnd);
                    }
                    vTable.CellIndex++;
                    break;
                case "row":
                    if (vTable.Row != null)
                    {
                        int vColumn = 0;
                        foreach (TableCell vRowCell in vTable.Row.FCells)
                        {
                            vColumn += vRowCell.FColumnSpan;
                            if (vColumn <= vTable.CellX.Count)
                            {
                                vRowCell.PreferredWidth = vTable.CellX[vColumn - 1] - (vColumn > vRowCell.FColumnSpan ? vTable.CellX[vColumn - vRowCell.FColumnSpan - 1] : 0);
                                vRowCell.PreferredWidthType = WidthType.Fixed;
                            }
                        }
                        vTable.CellIndex = 0;
                        vTable.Table.FRows.Add(vTable.Row);
                        FState.Target.FItems.Add(vTable.Row.FEnd);
                        vTable.Row = null;
                    }
                    break;
            }
        }

        private void StartPart(string AWord)
        {
            char vKind = AWord[AWord.Length - 1];
            HeaderFooterType vType = vKind == 'f' ? HeaderFooterType.First : vKind == 'l' ? HeaderFooterType.Even : HeaderFooterType.Odd;
            SubDocument vPart = FDocument.FSection.Get(AWord.StartsWith("header") ? FDocument.FSection.FHeaders : FDocument.FSection.FFooters, vType);
            vPart.FItems.Clear();
            FTables[vPart] = new TableContext();
            FState.Target = vPart;
            FState.InTable = false;
            FState.Alignment = ParagraphAlignment.Left;
        }

        private void EnsureRow(TableContext ATable)
        {
            if (ATable.Table == null)
            {
                ATable.Table = new Table(FState.Target, FState.Target.Length);
            }
            if (ATable.Row == null)
            {
                ATable.Row = new TableRow(ATable.Table);
            }
        }

        private void AddChar(char AChar)
        {
            if (FState.Destination == "skip")
            {
                return;
            }
            if (FSkipChars > 0)
            {
                FSkipChars--;
                return;
            }
            if (FState.Buffer != null && (FState.Destination == "bkmkstart" || FState.Destination == "bkmkend" || FState.Destination == "pict"))
            {
                FState.Buffer.Append(AChar);
                return;
            }
            AddItem(new DocumentItem(AChar));
        }

        private void AddItem(DocumentItem AItem)
        {
            TableContext vTable = FTables[FState.Target];
            if (FState.InTable)
            {
                EnsureRow(vTable);
            }
            else if (vTable.Row == null)
            {
                vTable.Table = null;
            }
            FState.Target.FItems.Add(AItem);
        }
    }

    internal class RtfWriter
    {
        private Document FDocument;
        private StringBuilder FRtf = new StringBuilder();

        public RtfWriter(Document ADocument)
        {
            FDocument = ADocument;
        }

        public string Write()
        {
            // This writer always emits a single fixed font and no character formatting. Fonts,
            // sizes and styles of the document are not written, unlike the DevExpress RTF export.
            FRtf.Append(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0 Times New Roman;}}").Append("\r\n");
            WriteParts("header", FDocument.FSection.FHeaders);
            WriteParts("footer", FDocument.FSection.FFooters);
            WriteBody(FDocument);
            FRtf.Append("}");
            return FRtf.ToString();
        }

        private void WriteParts(string AWord, Dictionary<HeaderFooterType, SubDocument> AParts)
        {
            foreach (KeyValuePair<HeaderFooterType, SubDocument> vPart in AParts)
            {
                string vSuffix = vPart.Key == HeaderFooterType.First ? "f" : vPart.Key == HeaderFooterType.Even ? "l" : "";
                FRtf.Append("{\\" + AWord + vSuffix + " ");
                WriteBody(vPart.Value);
                FRtf.Append("}\r\n");
            }
        }

        private static void AddEvent(SortedDictionary<int, List<string>>[] AEvents, int AOrder, int APos, string AText)
        {
            if (!AEvents[AOrder].ContainsKey(APos))
            {
                AEvents[AOrder][APos] = new List<string>();
            }
            AEvents[AOrder][APos].Add(AText);
        }

        private void WriteBody(SubDocument ADocument)
        {
            // What is written before the item at a position, in this order: field separators,
            // field ends, bookmark ends, bookmark starts, field starts.
            SortedDictionary<int, List<string>>[] vEvents = Enumerable.Range(0, 5).Select(i => new SortedDictionary<int, List<string>>()).ToArray();
            foreach (Field vField in ADocument.FFields)
            {
                AddEvent(vEvents, 0, vField.ResultRange.Start.FPos, @"}{\fldrslt ");
                AddEvent(vEvents, 1, vField.ResultRange.End.FPos, "}}");
                AddEvent(vEvents, 4, vField.CodeRange.Start.FPos, @"{\field{\*\fldinst ");
            }
            foreach (Bookmark vBookmark in ADocument.FBookmarks)
            {
                AddEvent(vEvents, 2, vBookmark.Range.End.FPos, @"{\*\bkmkend " + Escape(vBookmark.Name) + "}");
                AddEvent(vEvents, 3, vBookmark.Range.Start.FPos, @"{\*\bkmkstart " + Escape(vBookmark.Name) + "}");
            }
            Dictionary<int, TableRow> vRowStarts = new Dictionary<int, TableRow>();
            foreach (TableRow vRow in ADocument.FTables.SelectMany(t => t.FRows))
            {
                vRowStarts[vRow.FirstCell.StartPos] = vRow;
            }
            List<DocumentItem> vItems = ADocument.FItems;
            for (int p = 0; p <= vItems.Count; p++)
            {
                for (int vOrder = 0; vOrder < 3; vOrder++)
                {
                    WriteEvents(vEvents[vOrder], p);
                }
                if (p == vItems.Count)
                {
                    break;
                }
                DocumentItem vItem = vItems[p];
                if ((p == 0 || vItems[p - 1].IsParagraphEnd || vItems[p - 1].Owner is TableRow) && !(vItem.Owner is TableRow))
                {
                    WriteParagraphStart(ADocument, p, vRowStarts);
                }
                WriteEvents(vEvents[3], p);
                WriteEvents(vEvents[4], p);
                WriteItem(vItem);
            }
        }

        private void WriteEvents(SortedDictionary<int, List<string>> AEvents, int APos)
        {
            if (AEvents.ContainsKey(APos))
            {
                AEvents[APos].ForEach(e => FRtf.Append(e));
            }
        }

        private void WriteParagraphStart(SubDocument ADocument, int APos, Dictionary<int, TableRow> ARowStarts)
        {
            if (ARowStarts.ContainsKey(APos))
            {
                FRtf.Append(@"\trowd");
                int vX = 0;
                foreach (TableCell vCell in ARowStarts[APos].FCells)
                {
                    // A merged cell: its first column starts the merge, the others are merged in.
                    int vSpan = vCell.FColumnSpan;
                    int vWidth = vCell.PreferredWidth > 0 ? (int)vCell.PreferredWidth : 2000 * vSpan;
                    for (int i = 1; i <= vSpan; i++)
                    {
                        FRtf.Append((vSpan == 1 ? "" : i == 1 ? @"\clmgf" : @"\clmrg") + @"\cellx" + (vX + vWidth * i / vSpan));
                    }
                    vX += vWidth;
                }
                FRtf.Append("\r\n");
            }
            DocumentItem vEnd = ADocument.ParagraphEnds(APos, APos)[0];
            bool vInTable = ADocument.Tables.GetTableCell(new DocumentPosition(ADocument, APos, true, null)) != null;
            string[] vAlignments = { @"\ql", @"\qr", @"\qc", @"\qj" };
            FRtf.Append(@"\pard" + (vInTable ? @"\intbl" : "") + vAlignments[(int)vEnd.Alignment] + " ");
        }

        private void WriteItem(DocumentItem AItem)
        {
            if (AItem.Owner is TableCell)
            {
                FRtf.Append(@"\cell " + string.Concat(Enumerable.Repeat(@"\pard\intbl\cell ", ((TableCell)AItem.Owner).FColumnSpan - 1)));
            }
            else if (AItem.Owner is TableRow)
            {
                FRtf.Append(@"\row" + "\r\n");
            }
            else if (AItem.Owner is Shape)
            {
                Shape vShape = (Shape)AItem.Owner;
                FRtf.Append(@"{\pict" + (vShape.FImage.IsPng ? @"\pngblip" : @"\jpegblip") + @"\picw" + (int)vShape.OriginalSize.Width + @"\pich" + (int)vShape.OriginalSize.Height + @"\picwgoal" + (int)(vShape.Size.Width * 15) + @"\pichgoal" + (int)(vShape.Size.Height * 15) + "\r\n");
                FRtf.Append(string.Concat(vShape.FImage.FBytes.Select(b => b.ToString("x2")))).Append("}");
            }
            else if (AItem.Ch == DocumentItem.ParagraphMark)
            {
                FRtf.Append(@"\par" + "\r\n");
            }
            else if (AItem.Ch == '\t')
            {
                FRtf.Append(@"\tab ");
            }
            else
            {
                FRtf.Append(Escape(AItem.Ch.ToString()));
            }
        }

        private static string Escape(string AText)
        {
            StringBuilder vText = new StringBuilder();
            foreach (char vChar in AText)
            {
                if (vChar == '\\' || vChar == '{' || vChar == '}')
                {
                    vText.Append('\\').Append(vChar);
                }
                else if (vChar > 127)
                {
                    vText.Append(@"\u" + (short)vChar + "?");
                }
                else if (vChar >= 32)
                {
                    vText.Append(vChar);
                }
            }
            return vText.ToString();
        }
    }
}
