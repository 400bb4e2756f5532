// Stand-in for the word-processing engine's tables: only what src/ calls, written from those
// callers. A cell's content ends with a cell end item, a row with a row end item; the same table,
// row or cell is always the same object.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DevExpress.XtraRichEdit.API.Native
{
    /// <summary>
    /// Only five line styles are listed here; the library's BorderLineStyle has many more, such as
    /// Thick and DotDash.
    /// </summary>
    public enum BorderLineStyle
    {
        None = 0,
        Single = 1,
        Double = 2,
        Dotted = 3,
        Dashed = 4,
    }

    public enum TableCellVerticalAlignment
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
    }

    public enum WidthType
    {
        None = 0,
        Auto = 1,
        Fixed = 2,
        FiftiethsOfPercent = 3,
    }

    public enum HeightType
    {
        Auto = 0,
        AtLeast = 1,
        Exact = 2,
    }

    public class TableCellBorder
    {
        public BorderLineStyle LineStyle { get; set; }
        public Color LineColor { get; set; }
        public float LineThickness { get; set; }

        internal void CopyFrom(TableCellBorder ABorder)
        {
            LineStyle = ABorder.LineStyle;
            LineColor = ABorder.LineColor;
            LineThickness = ABorder.LineThickness;
        }
    }

    public class TableCellBorders
    {
        public TableCellBorder Top { get; } = new TableCellBorder();
        public TableCellBorder Bottom { get; } = new TableCellBorder();
        public TableCellBorder Left { get; } = new TableCellBorder();
        public TableCellBorder Right { get; } = new TableCellBorder();
    }

    public class TableCell
    {
        internal DocumentItem FEnd;

        internal TableCell(TableRow ARow)
        {
            Row = ARow;
            FEnd = new DocumentItem(DocumentItem.EndMark, this);
        }

        public TableRow Row { get; internal set; }

        public Table Table
        {
            get { return Row.Table; }
        }

        public int Index
        {
            get { return Row.FCells.IndexOf(this); }
        }

        internal int EndPos
        {
            get { return Table.FDocument.IndexOfItem(FEnd); }
        }

        internal int StartPos
        {
            get
            {
                int vIndex = Index;
                if (vIndex > 0)
                {
                    return Row.FCells[vIndex - 1].EndPos + 1;
                }
                return Row.Index > 0 ? Table.FRows[Row.Index - 1].EndPos + 1 : Table.StartPos;
            }
        }

        public DocumentRange ContentRange
        {
            get { return Table.FDocument.CreateRange(StartPos, EndPos - StartPos); }
        }

        public DocumentRange Range
        {
            get { return Table.FDocument.CreateRange(StartPos, EndPos + 1 - StartPos); }
        }

        // The number of grid columns a horizontally merged cell covers.
        internal int FColumnSpan = 1;

        public int ColumnSpan
        {
            get { return FColumnSpan; }
        }

        public float PreferredWidth { get; set; }
        public WidthType PreferredWidthType { get; set; }
        public TableCellVerticalAlignment VerticalAlignment { get; set; }
        public Color BackgroundColor { get; set; }
        public TableCellBorders Borders { get; } = new TableCellBorders();

        internal TableCell Clone(TableRow ARow, Dictionary<object, object> AClones)
        {
            TableCell vCell = new TableCell(ARow) { FColumnSpan = FColumnSpan, PreferredWidth = PreferredWidth, PreferredWidthType = PreferredWidthType, VerticalAlignment = VerticalAlignment, BackgroundColor = BackgroundColor };
            vCell.Borders.Top.CopyFrom(Borders.Top);
            vCell.Borders.Bottom.CopyFrom(Borders.Bottom);
            vCell.Borders.Left.CopyFrom(Borders.Left);
            vCell.Borders.Right.CopyFrom(Borders.Right);
            AClones[this] = vCell;
            return vCell;
        }
    }

    public class TableCellCollection : IEnumerable<TableCell>
    {
        private List<TableCell> FCells;

        internal TableCellCollection(List<TableCell> ACells)
        {
            FCells = ACells;
        }

        public int Count
        {
            get { return FCells.Count; }
        }

        public TableCell this[int AIndex]
        {
            get { return FCells[AIndex]; }
        }

        public IEnumerator<TableCell> GetEnumerator()
        {
            return FCells.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class TableRow
    {
        internal List<TableCell> FCells = new List<TableCell>();
        internal DocumentItem FEnd;

        internal TableRow(Table ATable)
        {
            Table = ATable;
            FEnd = new DocumentItem(DocumentItem.EndMark, this);
        }

        public Table Table { get; internal set; }

        public TableCellCollection Cells
        {
            get { return new TableCellCollection(FCells); }
        }

        public int Index
        {
            get { return Table.FRows.IndexOf(this); }
        }

        public TableRow Next
        {
            get { return Index + 1 < Table.FRows.Count ? Table.FRows[Index + 1] : null; }
        }

        public TableCell FirstCell
        {
            get { return FCells[0]; }
        }

        public TableCell LastCell
        {
            get { return FCells[FCells.Count - 1]; }
        }

        internal int EndPos
        {
            get { return Table.FDocument.IndexOfItem(FEnd); }
        }

        public DocumentRange Range
        {
            get
            {
                int vStart = FirstCell.StartPos;
                return Table.FDocument.CreateRange(vStart, EndPos + 1 - vStart);
            }
        }

        public float Height { get; set; }
        public HeightType HeightType { get; set; }

        internal TableRow Clone(Table ATable, Dictionary<object, object> AClones)
        {
            TableRow vRow = new TableRow(ATable) { Height = Height, HeightType = HeightType };
            vRow.FCells = FCells.Select(c => c.Clone(vRow, AClones)).ToList();
            AClones[this] = vRow;
            return vRow;
        }

        /// <summary>
        /// A new row's items: an empty cell end for each cell, then the row end.
        /// </summary>
        internal List<DocumentItem> Items()
        {
            return FCells.Select(c => c.FEnd).Concat(new[] { FEnd }).ToList();
        }
    }

    public class TableRowCollection
    {
        private Table FTable;

        internal TableRowCollection(Table ATable)
        {
            FTable = ATable;
        }

        public int Count
        {
            get { return FTable.FRows.Count; }
        }

        public TableRow this[int AIndex]
        {
            get { return FTable.FRows[AIndex]; }
        }

        public TableRow Append()
        {
            return InsertAfter(FTable.FRows.Count - 1);
        }

        /// <summary>
        /// A new empty row with the cell count of the row at AIndex, placed right after it.
        /// </summary>
        public TableRow InsertAfter(int AIndex)
        {
            TableRow vSource = FTable.FRows[AIndex];
            TableRow vRow = new TableRow(FTable);
            for (int i = 0; i < vSource.FCells.Count; i++)
            {
                vRow.FCells.Add(new TableCell(vRow));
            }
            int vPos = vSource.EndPos + 1;
            FTable.FRows.Insert(AIndex + 1, vRow);
            FTable.FDocument.InsertItems(vPos, vRow.Items(), false);
            return vRow;
        }

        /// <summary>
        /// Removes the row with its content; a table left with no rows is gone.
        /// </summary>
        public void RemoveAt(int AIndex)
        {
            TableRow vRow = FTable.FRows[AIndex];
            int vStart = vRow.FirstCell.StartPos;
            int vEnd = vRow.EndPos + 1;
            FTable.FRows.RemoveAt(AIndex);
            FTable.FDocument.RemoveItems(vStart, vEnd - vStart);
            if (FTable.FRows.Count == 0)
            {
                FTable.FDocument.FTables.Remove(FTable);
            }
        }
    }

    public class Table
    {
        internal SubDocument FDocument;
        internal DocumentPosition FStart;
        internal List<TableRow> FRows = new List<TableRow>();

        internal Table(SubDocument ADocument, int AStart)
        {
            Attach(ADocument, AStart);
        }

        private Table()
        {
        }

        /// <summary>
        /// Places the table in a document; its start stays put when text is inserted there, since
        /// that text goes into its first cell.
        /// </summary>
        internal void Attach(SubDocument ADocument, int AStart)
        {
            FDocument = ADocument;
            FStart = ADocument.CreateAnchor(AStart, false);
            ADocument.FTables.Add(this);
        }

        internal Table Clone(Dictionary<object, object> AClones)
        {
            Table vTable = new Table();
            vTable.FRows = FRows.Select(r => r.Clone(vTable, AClones)).ToList();
            return vTable;
        }

        internal int StartPos
        {
            get { return FStart.FPos; }
        }

        internal int EndPos
        {
            get { return LastRow.EndPos + 1; }
        }

        public TableRowCollection Rows
        {
            get { return new TableRowCollection(this); }
        }

        public TableRow FirstRow
        {
            get { return FRows[0]; }
        }

        public TableRow LastRow
        {
            get { return FRows[FRows.Count - 1]; }
        }

        public DocumentRange Range
        {
            get { return FDocument.CreateRange(StartPos, EndPos - StartPos); }
        }
    }

    public class TableCollection
    {
        private SubDocument FDocument;

        internal TableCollection(SubDocument ADocument)
        {
            FDocument = ADocument;
        }

        /// <summary>
        /// The cell whose content holds the position, its end included; null outside tables.
        /// </summary>
        public TableCell GetTableCell(DocumentPosition APosition)
        {
            int vPos = APosition.ToInt();
            foreach (Table vTable in FDocument.FTables.Where(t => t.StartPos <= vPos && vPos < t.EndPos))
            {
                foreach (TableRow vRow in vTable.FRows)
                {
                    foreach (TableCell vCell in vRow.FCells)
                    {
                        if (vCell.StartPos <= vPos && vPos <= vCell.EndPos)
                        {
                            return vCell;
                        }
                    }
                }
            }
            return null;
        }
    }
}
