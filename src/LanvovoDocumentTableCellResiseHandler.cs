/*
 * Holds plain copies of a table cell's formatting and content so the cell can be rebuilt after the
 * original is gone. BorderSettings captures one border side; CellBlueprint groups span, shading,
 * alignment, width, padding, saved RTF text and four such sides.
 */
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using System.Drawing;

namespace DocumentGeneration
{
    /// <summary>
    /// Contains border settings for a table cell.
    /// </summary>
    internal class BorderSettings
    {
        public BorderLineStyle LineStyle { get; set; }
        public Color LineColor { get; set; }
        public float LineThickness { get; set; }

        /// <summary>
        /// The values are copied once at construction, so later edits to the source border don't
        /// change this snapshot.
        /// </summary>
        public BorderSettings(TableCellBorder border)
        {
            LineStyle = border.LineStyle;
            LineColor = border.LineColor;
            LineThickness = border.LineThickness;
        }
    }

    /// <summary>
    /// Blueprint to recreate a table cell.
    /// </summary>
    internal class CellBlueprint
    {
        public int ColumnSpan { get; set; }
        public Color BackgroundColor { get; set; }
        public TableCellVerticalAlignment VerticalAlignment { get; set; }
        public float PreferredWidth { get; set; }
        public WidthType PreferredWidthType { get; set; }
        public float LeftPadding { get; set; }
        public float RightPadding { get; set; }
        public float TopPadding { get; set; }
        public float BottomPadding { get; set; }
        public string RtfContent { get; set; } // Saved content of the cell

        // Separate border properties for each side
        public BorderSettings TopBorder { get; set; }
        /// <summary>
        /// No constructor sets the border sides, so each one stays null until it is assigned.
        /// </summary>
        public BorderSettings BottomBorder { get; set; }
        public BorderSettings LeftBorder { get; set; }
        public BorderSettings RightBorder { get; set; }
    }
}
