/*
 * Provides the editing helpers that builders call on a rich-edit subdocument: replacing and
 * deleting ranges, resizing shapes, finding tags and closing tags, filling table cells and
 * tracking bookmarks. CollectBookmarks fills the public Bookmarks list. CopyContent and
 * CollectBookmarks both record names in a handled-name list that lives as long as the handler, so
 * a name is collected at most once. Copied bookmarks are recreated under the original name plus
 * the separator symbol and a suffix, which GetBookmarkNameToUse strips off again. A placeholder's
 * text is a bookmark's base name followed by BookmarkNextSymbol.
 */
using DevExpress.XtraRichEdit.API.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;


namespace DocumentGeneration
{
    class Q_DocumentContentHandler
    {

    }

    class LanvovoDocumentContentHandler
    {
        LanvovoTemplateSettings FSettings;
        LanvovoDocumentLog FDocumentLog;

        public List<Bookmark> Bookmarks = new List<Bookmark>();
        List<string> FHandledBookmarkNames = new List<string>(); // avoid duplicated names if fields are repeated in the template

        public LanvovoDocumentContentHandler(LanvovoTemplateSettings ASettings, LanvovoDocumentLog ADocumentLog)
        {
            FSettings = ASettings;
            FDocumentLog = ADocumentLog;
        }

        /// <summary>
        /// Bookmarks whose name begins with the separator symbol are never collected.
        /// </summary>
        bool _CanHandleBookmark(Bookmark ABookmark)
        {
            return !ABookmark.Name.StartsWith(FSettings.BookmarkSeparatorSymbol.ToString());
        }

        public void ReplaceRange(SubDocument ASubDocument, DocumentRange ARange, string AReplaceWithText)
        {
            ASubDocument.Replace(ARange, AReplaceWithText);
        }

        /// <summary>
        /// Inside one table, a range that starts at the very beginning of a row's first cell and
        /// ends at the very end of a row's last cell removes those whole rows. Otherwise only cell
        /// contents are deleted and the table structure stays. Ranges spanning two tables or lying
        /// outside tables are deleted directly.
        /// </summary>
        public void DeleteRange(SubDocument ASubDocument, DocumentRange ARange)
        {
            TableCell cellStart = ASubDocument.Tables.GetTableCell(ARange.Start);
            TableCell cellEnd = ASubDocument.Tables.GetTableCell(ARange.End);
            if(cellStart != null && cellEnd != null)
            {
                if(cellStart.Table == cellEnd.Table)
                {
                    if(cellStart.Row.FirstCell == cellStart && cellStart.ContentRange.Start == ARange.Start && cellEnd.Row.LastCell == cellEnd && cellEnd.ContentRange.End == ARange.End)
                    {
                        List<TableRow> rows = new List<TableRow>();
                        TableRow r = cellStart.Row;
                        rows.Add(r);
                        while(r != cellEnd.Row)
                        {
                            r = r.Next;
                            rows.Add(r);
                        }
                        // Rows are removed from last to first, so removing one does not shift the
                        // indexes of rows still waiting.
                        for(int i = rows.Count - 1; i >= 0; i--)
                        {
                            cellStart.Table.Rows.RemoveAt(rows[i].Index);
                        }
                    }
                    else
                    {
                        Table table = cellStart.Table;
                        int firstRowIndex = cellStart.Row.Index;
                        int lastRowIndex = cellEnd.Row.Index;
                        int firstCellIndex = cellStart.Index;
                        int lastCellIndex = cellEnd.Index;
                        // The first row starts at the start cell and the last row ends at the end
                        // cell; rows in between are taken whole.
                        for(int i = firstRowIndex; i <= lastRowIndex; i++)
                        {
                            TableRow row = table.Rows[i];
                            int startCell = (i == firstRowIndex) ? firstCellIndex : 0;
                            int endCell = (i == lastRowIndex) ? lastCellIndex : row.Cells.Count - 1;
                            for(int c = startCell; c <= endCell; c++)
                            {
                                TableCell cell = row.Cells[c];
                                // For a cell overlapping the range, the four branches handle a
                                // cell inside the range, one starting before it, one ending after
                                // it, or one containing it. Each branch deletes the part the cell
                                // and range share.
                                if (cell.ContentRange.Start >= ARange.Start && cell.ContentRange.End <= ARange.End)
                                {
                                    ASubDocument.Delete(cell.ContentRange);
                                }
                                else if(cell.ContentRange.Start < ARange.Start && cell.ContentRange.End <= ARange.End)
                                {
                                    ASubDocument.Delete(ASubDocument.CreateRange(ARange.Start, cell.ContentRange.End.ToInt() - ARange.Start.ToInt()));
                                }
                                else if (cell.ContentRange.Start >= ARange.Start && cell.ContentRange.End > ARange.End)
                                {
                                    ASubDocument.Delete(ASubDocument.CreateRange(cell.ContentRange.Start, ARange.End.ToInt() - cell.ContentRange.Start.ToInt()));
                                }
                                else if (cell.ContentRange.Start < ARange.Start && cell.ContentRange.End > ARange.End)
                                {
                                    ASubDocument.Delete(ASubDocument.CreateRange(ARange.Start, ARange.End.ToInt() - ARange.Start.ToInt()));
                                }
                            }
                        }
                    }
                }
                else
                {
                    ASubDocument.Delete(ARange);
                }
            }
            else
            {
                ASubDocument.Delete(ARange);
            }
        }

        /// <summary>
        /// The height is clamped to at least 1 and the width is derived from the original aspect
        /// ratio. The height is then recomputed from that truncated width. Example: an original
        /// size of 200 by 100 with a new height of 50 gives width 200/100*50 = 100 and height
        /// 100/200*100 = 50.
        /// </summary>
        public void RecalculateSizeWithLockAspectRatio(Shape shape, int ANewHeight)
        {
            int newImageHeight = Math.Max(ANewHeight, 1);
            int newImageWidth = -1;
            if (shape.OriginalSize.Height != 0)
                newImageWidth = Math.Max((int)((double)shape.OriginalSize.Width / (double)shape.OriginalSize.Height * newImageHeight), 1);
            if (shape.OriginalSize.Width != 0)
                newImageHeight = Math.Max((int)((double)shape.OriginalSize.Height / (double)shape.OriginalSize.Width * newImageWidth), 1);
            shape.Size = new SizeF(newImageWidth, newImageHeight);
        }

        /// <summary>
        /// The text searched for is the bookmark name followed by BookmarkNextSymbol, the same form
        /// IsLabelledBookmark looks for.
        /// </summary>
        public void ReplaceBookmark(SubDocument ASubDocument, string ABookmarkName, string AReplaceWith, SearchOptions AOptions, DocumentRange ARange)
        {
            ReplaceContent(ASubDocument, ABookmarkName + FSettings.BookmarkNextSymbol, AReplaceWith, AOptions, ARange);
        }

        public void ReplaceContent(SubDocument ASubDocument, string ATextToFind, string AReplaceWith, SearchOptions AOptions, DocumentRange ARange)
        {
            ASubDocument.ReplaceAll(ATextToFind, AReplaceWith, AOptions, ARange);
        }

        public void InsertRtfText(SubDocument ASubDocument, DocumentPosition APosition, string ARtfText)
        {
            ASubDocument.InsertRtfText(APosition, ARtfText);
        }

        /// <summary>
        /// True only when the bookmark lies in a table cell whose row has at least two cells and
        /// the row's second cell contains the base name followed by BookmarkNextSymbol.
        /// </summary>
        public bool IsLabelledBookmark(SubDocument ADocument, Bookmark ABookmark)
        {
            bool result = false;
            TableCell cell = ADocument.Tables.GetTableCell(ABookmark.Range.Start);
            if(cell != null)
            {
                string labelName = GetBookmarkNameToUse(ABookmark.Name);
                if(cell.Row.Cells.Count > 1)
                {
                    if(ADocument.FindAll(labelName + FSettings.BookmarkNextSymbol, SearchOptions.None, cell.Row.Cells[1].ContentRange).Length > 0)
                    {
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the part of the name before the first separator symbol, undoing the suffix
        /// CopyContent adds; names without it come back whole.
        /// </summary>
        public string GetBookmarkNameToUse(string ABookmarkName)
        {
            if(ABookmarkName.Contains(FSettings.BookmarkSeparatorSymbol))
            {
                return ABookmarkName.Substring(0, ABookmarkName.IndexOf(FSettings.BookmarkSeparatorSymbol));
            }
            else
            {
                return ABookmarkName;
            }
        }

        /// <summary>
        /// Hands out the last row's cells one by one through ALastUsedIndex. After that row's last
        /// cell, it appends a row, resets the index to 0 and returns the new row's first cell.
        /// Example: with three cells per row and an index of 2, the next call appends a row and
        /// returns its cell 0.
        /// </summary>
        public TableCell GetNextCellToUse(Table ATable, ref int ALastUsedIndex)
        {
            if(ALastUsedIndex < ATable.LastRow.Cells.Count - 1)
            {
                ALastUsedIndex += 1;
                return ATable.LastRow.Cells[ALastUsedIndex];
            }
            else
            {
                TableRow row = ATable.Rows.Append();
                ALastUsedIndex = 0;
                return row.Cells[ALastUsedIndex];
            }
        }

        public DocumentRange[] FindTags(SubDocument ADocument, DocumentRange ARange, string ATagPattern)
        {
            Regex tagPattern = new Regex(ATagPattern);
            return ADocument.FindAll(tagPattern, ARange);
        }

        /// <summary>
        /// Returns the index of the first later range whose text equals ATemplateTag exactly, or -1
        /// when none follows.
        /// </summary>
        public int GetClosingTagIndex(SubDocument ADocument, DocumentRange[] ADocumentRanges, string ATemplateTag, int ARangeOffsetIndex)
        {
            int startIndex = ARangeOffsetIndex + 1;
            int closingIndex = -1;
            for(int i = startIndex; i < ADocumentRanges.Length && closingIndex == -1; i++)
            {
                if(ADocument.GetText(ADocumentRanges[i]) == ATemplateTag)
                {
                    closingIndex = i;
                }
            }
            return closingIndex;
        }

        /// <summary>
        /// The list is reset on each call, but handled names persist, so a bookmark seen in an
        /// earlier call or copied earlier is skipped. The result is always nbrcOK.
        /// </summary>
        public LanvovoAlverelReturnCode CollectBookmarks(SubDocument ASubDocument, DocumentRange ARange)
        {
            LanvovoAlverelReturnCode returnCode = LanvovoAlverelReturnCode.nbrcOK;
            ReadOnlyBookmarkCollection bookmarksCollection;
            Bookmarks.Clear();
            bookmarksCollection = ASubDocument.Bookmarks.Get(ARange);
            for (int i = 0; i < bookmarksCollection.Count && returnCode == LanvovoAlverelReturnCode.nbrcOK; i++)
            {
                if (_CanHandleBookmark(bookmarksCollection[i]) && !FHandledBookmarkNames.Contains(bookmarksCollection[i].Name))
                {
                    FHandledBookmarkNames.Add(bookmarksCollection[i].Name);
                    Bookmarks.Add(bookmarksCollection[i]);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Bookmarks are read from the source range before insertion and are all marked as handled.
        /// Each one except ASkipBookmarkName and names starting with an underscore is recreated
        /// over the matching spot in the copy. All of this happens within one update batch.
        /// </summary>
        public DocumentRange CopyContent (SubDocument ADocument, DocumentPosition APosition, DocumentRange ARange, string ASkipBookmarkName)
        {
            DocumentRange resultRange = null;
            ADocument.BeginUpdate();
            try
            {
                ReadOnlyBookmarkCollection bookmarksCollection = ADocument.Bookmarks.Get(ARange);
                resultRange = ADocument.InsertDocumentContent(APosition, ARange, InsertOptions.None);
                for (int i = 0; i < bookmarksCollection.Count; i++)
                {
                    if (!FHandledBookmarkNames.Contains(bookmarksCollection[i].Name))
                    {
                        FHandledBookmarkNames.Add(bookmarksCollection[i].Name);
                    }
                    if (bookmarksCollection[i].Name != ASkipBookmarkName && bookmarksCollection[i].Name[0] != '_')
                    {
                        // https://www.devexpress.com/Support/Center/Question/Details/T454068/
                        // to clear old bookmark, we should not only rename it, but store a new bookmark name to an other place.
                        int startOffset = bookmarksCollection[i].Range.Start.ToInt() - ARange.Start.ToInt();
                        // The new bookmark keeps its offset from the copied range's start.
                        // Example: a bookmark at 120 in a range starting at 100, copied to 500,
                        // lands at 520.
                        int position = resultRange.Start.ToInt() + startOffset;
                        // The new name is the original name, the separator, the position and the
                        // tick count masked to a non-negative value, so copies at different
                        // positions get different names.
                        ADocument.Bookmarks.Create(ADocument.CreateRange(position, bookmarksCollection[i].Range.Length), bookmarksCollection[i].Name + FSettings.BookmarkSeparatorSymbol + position.ToString() + (Environment.TickCount & int.MaxValue).ToString());
                    }
                }
            }
            finally
            {
                // Runs in finally so the update batch is closed even if insertion throws.
                ADocument.EndUpdate();
            }
            return resultRange;
        }
    }
}
