// Stand-in for the word-processing engine's document model (no registry serves the engine): only
// the types and members that src/ calls, written from those callers. A document is a flat list of
// items (characters, paragraph marks, cell and row ends, inline pictures); positions and ranges
// handed out follow later edits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;

namespace DevExpress.XtraRichEdit.API.Native
{
    internal class DocumentItem
    {
        public const char ParagraphMark = '\n';
        public const char EndMark = '\u0007';
        public const char ObjectMark = '\uFFFC';

        public char Ch;
        // A TableCell for a cell end, a TableRow for a row end, a Shape for a picture.
        public object Owner;
        public ParagraphAlignment Alignment;

        public DocumentItem(char ACh, object AOwner = null)
        {
            Ch = ACh;
            Owner = AOwner;
        }

        public bool IsParagraphEnd
        {
            get { return Ch == ParagraphMark || Owner is TableCell; }
        }
    }

    /// <summary>
    /// A copied piece of a document: its items, the fields and whole tables inside it, with
    /// offsets from its start, or the whole rows inside it as new rows of a table.
    /// </summary>
    internal class DocumentFragment
    {
        public List<DocumentItem> Items = new List<DocumentItem>();
        public List<int[]> Fields = new List<int[]>();
        public List<KeyValuePair<Table, int>> Tables = new List<KeyValuePair<Table, int>>();
        public List<TableRow> Rows = new List<TableRow>();
    }

    public class SubDocument
    {
        internal List<DocumentItem> FItems = new List<DocumentItem>();
        internal List<DocumentPosition> FAnchors = new List<DocumentPosition>();
        internal List<Table> FTables = new List<Table>();
        internal List<Field> FFields = new List<Field>();
        internal List<Bookmark> FBookmarks = new List<Bookmark>();
        internal RichEditDocumentServer FServer;

        public SubDocument(RichEditDocumentServer AServer)
        {
            FServer = AServer;
            FItems.Add(new DocumentItem(DocumentItem.ParagraphMark));
        }

        internal int Length
        {
            get { return FItems.Count; }
        }

        public DocumentRange Range
        {
            get { return new DocumentRange(this); }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(this); }
        }

        public BookmarkCollection Bookmarks
        {
            get { return new BookmarkCollection(this); }
        }

        public ShapeCollection Shapes
        {
            get { return new ShapeCollection(this); }
        }

        public TableCollection Tables
        {
            get { return new TableCollection(this); }
        }

        internal DocumentPosition CreateAnchor(int APos, bool AMovesAtInsert, DocumentPosition AStart = null)
        {
            DocumentPosition vPosition = new DocumentPosition(this, APos, AMovesAtInsert, AStart);
            FAnchors.Add(vPosition);
            return vPosition;
        }

        public DocumentRange CreateRange(int AStart, int ALength)
        {
            DocumentPosition vStart = CreateAnchor(AStart, true);
            return new DocumentRange(this, vStart, CreateAnchor(AStart + ALength, false, vStart));
        }

        public DocumentRange CreateRange(DocumentPosition AStart, int ALength)
        {
            return CreateRange(AStart.ToInt(), ALength);
        }

        internal int IndexOfItem(DocumentItem AItem)
        {
            return FItems.IndexOf(AItem);
        }

        internal string RawText(int AStart, int AEnd)
        {
            StringBuilder vText = new StringBuilder(AEnd - AStart);
            for (int i = AStart; i < AEnd; i++)
            {
                vText.Append(FItems[i].Ch);
            }
            return vText.ToString();
        }

        public string GetText(DocumentRange ARange)
        {
            return RawText(ARange.Start.ToInt(), ARange.End.ToInt());
        }

        internal static List<DocumentItem> TextToItems(string AText)
        {
            List<DocumentItem> vItems = new List<DocumentItem>();
            string vText = AText.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (char vChar in vText)
            {
                vItems.Add(new DocumentItem(vChar));
            }
            return vItems;
        }

        /// <summary>
        /// Inserts items at APos: positions after it shift; at APos starts move and ends stay,
        /// unless AMoveAll (a replacement) moves both.
        /// </summary>
        internal void InsertItems(int APos, List<DocumentItem> AItems, bool AMoveAll)
        {
            FItems.InsertRange(APos, AItems);
            int vCount = AItems.Count;
            foreach (DocumentPosition vAnchor in FAnchors)
            {
                if (vAnchor.FPos > APos || (vAnchor.FPos == APos && (AMoveAll || vAnchor.FMovesAtInsert)))
                {
                    vAnchor.FPos += vCount;
                }
            }
            foreach (DocumentPosition vAnchor in FAnchors)
            {
                if (vAnchor.FStart != null && vAnchor.FPos < vAnchor.FStart.FPos)
                {
                    vAnchor.FPos = vAnchor.FStart.FPos;
                }
            }
        }

        /// <summary>
        /// Removes items; bookmarks and fields whose whole text goes with them are gone.
        /// </summary>
        internal void RemoveItems(int APos, int ACount)
        {
            int vEnd = APos + ACount;
            FBookmarks.RemoveAll(b => b.Range.Length > 0 && b.Range.Start.FPos >= APos && b.Range.End.FPos <= vEnd);
            FFields.RemoveAll(f => f.CodeRange.Length > 0 && f.CodeRange.Start.FPos >= APos && f.CodeRange.End.FPos <= vEnd);
            FItems.RemoveRange(APos, ACount);
            foreach (DocumentPosition vAnchor in FAnchors)
            {
                if (vAnchor.FPos >= vEnd)
                {
                    vAnchor.FPos -= ACount;
                }
                else if (vAnchor.FPos > APos)
                {
                    vAnchor.FPos = APos;
                }
            }
        }

        /// <summary>
        /// Deletes text. Table structure stays unless the whole table lies inside the range.
        /// </summary>
        internal void DeleteSpan(int AStart, int AEnd)
        {
            List<Table> vWholeTables = FTables.Where(t => t.StartPos >= AStart && t.EndPos <= AEnd).ToList();
            int i = AEnd;
            while (i > AStart)
            {
                int vRunEnd = i;
                while (i > AStart && IsDeletable(FItems[i - 1], vWholeTables))
                {
                    i--;
                }
                if (i < vRunEnd)
                {
                    RemoveItems(i, vRunEnd - i);
                }
                else
                {
                    i--;
                }
            }
            FTables.RemoveAll(t => vWholeTables.Contains(t));
        }

        private static bool IsDeletable(DocumentItem AItem, List<Table> AWholeTables, List<TableRow> AWholeRows = null)
        {
            TableRow vRow = AItem.Owner is TableCell ? ((TableCell)AItem.Owner).Row : AItem.Owner as TableRow;
            return vRow == null || AWholeTables.Contains(vRow.Table) || (AWholeRows != null && AWholeRows.Contains(vRow));
        }

        public void Delete(DocumentRange ARange)
        {
            DeleteSpan(ARange.Start.ToInt(), ARange.End.ToInt());
        }

        internal void ReplaceSpan(int AStart, int AEnd, string AText)
        {
            InsertItems(AEnd, TextToItems(AText), true);
            DeleteSpan(AStart, AEnd);
        }

        public void Replace(DocumentRange ARange, string AText)
        {
            ReplaceSpan(ARange.Start.ToInt(), ARange.End.ToInt(), AText);
        }

        private List<int> FindSpans(string AText, SearchOptions AOptions, int AStart, int AEnd)
        {
            List<int> vFound = new List<int>();
            if (string.IsNullOrEmpty(AText))
            {
                return vFound;
            }
            StringComparison vComparison = (AOptions & SearchOptions.CaseSensitive) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string vText = RawText(AStart, AEnd);
            int vIndex = vText.IndexOf(AText, vComparison);
            while (vIndex >= 0)
            {
                vFound.Add(AStart + vIndex);
                vIndex = vText.IndexOf(AText, vIndex + AText.Length, vComparison);
            }
            return vFound;
        }

        public DocumentRange[] FindAll(string AText, SearchOptions AOptions, DocumentRange ARange)
        {
            return FindSpans(AText, AOptions, ARange.Start.ToInt(), ARange.End.ToInt()).Select(p => CreateRange(p, AText.Length)).ToArray();
        }

        public DocumentRange[] FindAll(Regex ARegex, DocumentRange ARange)
        {
            int vStart = ARange.Start.ToInt();
            return ARegex.Matches(RawText(vStart, ARange.End.ToInt())).Cast<Match>().Where(m => m.Length > 0).Select(m => CreateRange(vStart + m.Index, m.Length)).ToArray();
        }

        public int ReplaceAll(string AText, string AReplaceWith, SearchOptions AOptions, DocumentRange ARange)
        {
            List<int> vFound = FindSpans(AText, AOptions, ARange.Start.ToInt(), ARange.End.ToInt());
            for (int i = vFound.Count - 1; i >= 0; i--)
            {
                ReplaceSpan(vFound[i], vFound[i] + AText.Length, AReplaceWith);
            }
            return vFound.Count;
        }

        /// <summary>
        /// Copies items with their fields, pictures and whole tables, but not their bookmarks;
        /// cell and row ends of tables cut by the range are left out. With ARowsTable, whole rows
        /// are copied as rows of that table instead.
        /// </summary>
        internal DocumentFragment Extract(int AStart, int AEnd, Table ARowsTable = null)
        {
            DocumentFragment vFragment = new DocumentFragment();
            List<Table> vWholeTables = ARowsTable != null ? new List<Table>() : FTables.Where(t => t.StartPos >= AStart && t.EndPos <= AEnd).ToList();
            List<TableRow> vWholeRows = ARowsTable == null ? new List<TableRow>() : FTables.SelectMany(t => t.FRows).Where(r => r.FirstCell.StartPos >= AStart && r.EndPos < AEnd).ToList();
            Dictionary<object, object> vClones = new Dictionary<object, object>();
            foreach (Table vTable in vWholeTables)
            {
                vFragment.Tables.Add(new KeyValuePair<Table, int>(vTable.Clone(vClones), vTable.StartPos));
            }
            vFragment.Rows = vWholeRows.Select(r => r.Clone(ARowsTable, vClones)).ToList();
            int[] vOffsets = new int[AEnd - AStart + 1];
            for (int i = AStart; i < AEnd; i++)
            {
                vOffsets[i - AStart] = vFragment.Items.Count;
                DocumentItem vItem = FItems[i];
                if (!IsDeletable(vItem, vWholeTables, vWholeRows))
                {
                    continue;
                }
                DocumentItem vCopy = new DocumentItem(vItem.Ch, vItem.Owner is Shape ? ((Shape)vItem.Owner).Clone() : null);
                if (vItem.Owner is TableCell || vItem.Owner is TableRow)
                {
                    object vClone = vClones[vItem.Owner];
                    vCopy = vClone is TableCell ? ((TableCell)vClone).FEnd : ((TableRow)vClone).FEnd;
                }
                vCopy.Alignment = vItem.Alignment;
                vFragment.Items.Add(vCopy);
            }
            vOffsets[AEnd - AStart] = vFragment.Items.Count;
            for (int i = 0; i < vFragment.Tables.Count; i++)
            {
                vFragment.Tables[i] = new KeyValuePair<Table, int>(vFragment.Tables[i].Key, vOffsets[vFragment.Tables[i].Value - AStart]);
            }
            foreach (Field vField in FFields)
            {
                int[] vBounds = { vField.CodeRange.Start.FPos, vField.ResultRange.Start.FPos, vField.ResultRange.End.FPos };
                if (vBounds[0] >= AStart && vBounds[2] <= AEnd)
                {
                    vFragment.Fields.Add(vBounds.Select(b => vOffsets[b - AStart]).ToArray());
                }
            }
            return vFragment;
        }

        internal DocumentRange InsertFragment(int APos, DocumentFragment AFragment)
        {
            InsertItems(APos, AFragment.Items, false);
            foreach (KeyValuePair<Table, int> vTable in AFragment.Tables)
            {
                vTable.Key.Attach(this, APos + vTable.Value);
            }
            if (AFragment.Rows.Count > 0)
            {
                AFragment.Rows[0].Table.FRows.AddRange(AFragment.Rows);
            }
            foreach (int[] vBounds in AFragment.Fields)
            {
                AddField(APos + vBounds[0], APos + vBounds[1], APos + vBounds[2]);
            }
            return CreateRange(APos, AFragment.Items.Count);
        }

        internal void AddField(int AStart, int ASeparator, int AEnd)
        {
            FFields.Add(new Field(this, CreateRange(AStart, ASeparator - AStart), CreateRange(ASeparator, AEnd - ASeparator)));
        }

        /// <summary>
        /// Whole table rows inserted at a table's end become its new last rows, merges kept.
        /// </summary>
        public DocumentRange InsertDocumentContent(DocumentPosition APosition, DocumentRange ARange, InsertOptions AOptions = InsertOptions.KeepSourceFormatting)
        {
            // AOptions is never read here: items keep their source alignment whatever option is
            // passed, whereas the engine applies the insert option it is given.
            int vStart = ARange.Start.ToInt();
            int vEnd = ARange.End.ToInt();
            List<TableRow> vRows = ARange.FDocument.FTables.SelectMany(t => t.FRows).ToList();
            Table vTable = FTables.FirstOrDefault(t => t.EndPos == APosition.ToInt());
            bool vWholeRows = vRows.Any(r => r.FirstCell.StartPos == vStart) && vRows.Any(r => r.EndPos + 1 == vEnd);
            DocumentFragment vFragment = ARange.FDocument.Extract(vStart, vEnd, vWholeRows ? vTable : null);
            return InsertFragment(APosition.ToInt(), vFragment);
        }

        /// <summary>
        /// Inserts the paragraphs and text of a rich text value; its final paragraph mark is not
        /// inserted.
        /// </summary>
        public DocumentRange InsertRtfText(DocumentPosition APosition, string ARtfText)
        {
            Document vSource = new Document(FServer);
            new RtfReader(vSource).Read(ARtfText);
            return InsertFragment(APosition.ToInt(), vSource.Extract(0, vSource.Length - 1));
        }

        /// <summary>
        /// BeginUpdate and EndUpdate do nothing in this stub. Every edit changes the items at once,
        /// unlike the engine, which batches changes made between the two calls until EndUpdate.
        /// </summary>
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }

        /// <summary>
        /// The paragraph ends (paragraph marks and cell ends) of the paragraphs the range touches.
        /// </summary>
        internal List<DocumentItem> ParagraphEnds(int AStart, int AEnd)
        {
            List<DocumentItem> vEnds = new List<DocumentItem>();
            for (int i = AStart; i < FItems.Count; i++)
            {
                if (FItems[i].IsParagraphEnd)
                {
                    vEnds.Add(FItems[i]);
                    if (i >= Math.Max(AEnd - 1, AStart))
                    {
                        break;
                    }
                }
            }
            return vEnds;
        }

        public ParagraphProperties BeginUpdateParagraphs(DocumentRange ARange)
        {
            return new ParagraphProperties(ParagraphEnds(ARange.Start.ToInt(), ARange.End.ToInt()));
        }

        public void EndUpdateParagraphs(ParagraphProperties AProperties)
        {
        }

        internal void Clear()
        {
            FItems.Clear();
            FAnchors.Clear();
            FTables.Clear();
            FFields.Clear();
            FBookmarks.Clear();
        }
    }

    public class Document : SubDocument
    {
        internal Section FSection;

        public Document(RichEditDocumentServer AServer) : base(AServer)
        {
            FSection = new Section(AServer);
        }

        public SectionCollection Sections
        {
            get { return new SectionCollection(FSection); }
        }

        private DocumentPosition FCaretPosition;

        /// <summary>
        /// The caret stands in the main document: a position of a header or footer is refused.
        /// </summary>
        public DocumentPosition CaretPosition
        {
            get { return FCaretPosition; }
            set
            {
                if (value.FDocument != this)
                {
                    throw new InvalidOperationException("The caret position must be a position of the main document.");
                }
                FCaretPosition = value;
            }
        }

        /// <summary>
        /// Rich text when the bytes start with "{\rtf", plain text otherwise.
        /// </summary>
        public void LoadDocument(Stream AStream)
        {
            byte[] vBytes = ReadAll(AStream);
            string vStart = Encoding.ASCII.GetString(vBytes, 0, Math.Min(5, vBytes.Length));
            LoadBytes(vBytes, vStart == @"{\rtf" ? DocumentFormat.Rtf : DocumentFormat.PlainText);
        }

        public void LoadDocument(Stream AStream, DocumentFormat AFormat)
        {
            LoadBytes(ReadAll(AStream), AFormat);
        }

        private void LoadBytes(byte[] ABytes, DocumentFormat AFormat)
        {
            Clear();
            FSection = new Section(FServer);
            if (AFormat == DocumentFormat.PlainText)
            {
                string vText = new StreamReader(new MemoryStream(ABytes), Encoding.UTF8, true).ReadToEnd();
                FItems.AddRange(TextToItems(vText));
            }
            else
            {
                new RtfReader(this).Read(Encoding.GetEncoding(28591).GetString(ABytes));
            }
            if (FItems.Count == 0 || FItems[FItems.Count - 1].Ch != DocumentItem.ParagraphMark)
            {
                FItems.Add(new DocumentItem(DocumentItem.ParagraphMark));
            }
        }

        internal static byte[] ReadAll(Stream AStream)
        {
            MemoryStream vCopy = new MemoryStream();
            AStream.CopyTo(vCopy);
            return vCopy.ToArray();
        }
    }

    public class DocumentPosition
    {
        internal SubDocument FDocument;
        internal int FPos;
        internal bool FMovesAtInsert;
        internal DocumentPosition FStart;

        internal DocumentPosition(SubDocument ADocument, int APos, bool AMovesAtInsert, DocumentPosition AStart)
        {
            FDocument = ADocument;
            FPos = APos;
            FMovesAtInsert = AMovesAtInsert;
            FStart = AStart;
        }

        public int ToInt()
        {
            return FPos;
        }

        public static bool operator ==(DocumentPosition A, DocumentPosition B)
        {
            if (ReferenceEquals(A, null) || ReferenceEquals(B, null))
            {
                return ReferenceEquals(A, B);
            }
            return A.FPos == B.FPos;
        }

        public static bool operator !=(DocumentPosition A, DocumentPosition B)
        {
            return !(A == B);
        }

        public static bool operator <(DocumentPosition A, DocumentPosition B)
        {
            return A.FPos < B.FPos;
        }

        public static bool operator >(DocumentPosition A, DocumentPosition B)
        {
            return A.FPos > B.FPos;
        }

        public static bool operator <=(DocumentPosition A, DocumentPosition B)
        {
            return A.FPos <= B.FPos;
        }

        public static bool operator >=(DocumentPosition A, DocumentPosition B)
        {
            return A.FPos >= B.FPos;
        }

        public override bool Equals(object AObject)
        {
            return AObject is DocumentPosition && this == (DocumentPosition)AObject;
        }

        public override int GetHashCode()
        {
            return FPos;
        }
    }

    public class DocumentRange
    {
        internal SubDocument FDocument;
        private DocumentPosition FStart;
        private DocumentPosition FEnd;

        // The whole document: its ends are taken anew on every read.
        internal DocumentRange(SubDocument ADocument)
        {
            FDocument = ADocument;
        }

        internal DocumentRange(SubDocument ADocument, DocumentPosition AStart, DocumentPosition AEnd)
        {
            FDocument = ADocument;
            FStart = AStart;
            FEnd = AEnd;
        }

        public DocumentPosition Start
        {
            get { return FStart ?? new DocumentPosition(FDocument, 0, true, null); }
        }

        public DocumentPosition End
        {
            get { return FEnd ?? new DocumentPosition(FDocument, FDocument.Length, false, null); }
        }

        public int Length
        {
            get { return End.FPos - Start.FPos; }
        }
    }

    [Flags]
    public enum SearchOptions
    {
        None = 0,
        CaseSensitive = 1,
    }

    public enum InsertOptions
    {
        KeepSourceFormatting = 0,
        None = 1,
    }

    public enum ParagraphAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2,
        Justify = 3,
    }

    public class ParagraphProperties
    {
        private List<DocumentItem> FEnds;

        internal ParagraphProperties(List<DocumentItem> AEnds)
        {
            FEnds = AEnds;
        }

        public ParagraphAlignment? Alignment
        {
            get { return FEnds.Count == 0 ? (ParagraphAlignment?)null : FEnds[0].Alignment; }
            set
            {
                if (value.HasValue)
                {
                    FEnds.ForEach(e => e.Alignment = value.Value);
                }
            }
        }
    }
}
