/*
 * Fills a rich-text template with the data rows of one request and writes the result, or the error
 * text, back to the database. Generate reads the template and the detail rows, loads the template
 * into the document server, and runs _GenerateSection over the body and then over every header and
 * footer. _HandleRange is the recursive core: it fills labelled bookmarks, then bracketed tags
 * (plain values, condition blocks, repeat blocks), then the remaining bookmarks. Repeat handlers
 * copy a block once per matching row and recurse into each copy with a longer parent-id chain and
 * parent path, which _GetDataTable uses to pick rows. FHandledBookmarkNameList is shared by all of
 * these calls, so each bookmark name is filled at most once per run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.API.Layout;

namespace DocumentGeneration
{
    public class LanvovoTemplateDocumentGenerator
    {
        /// <summary>
        /// Any tag text containing "#" opens a repeat block, which runs to the next found tag with
        /// identical text. _GetBlockType checks this marker before "+" and "-", so a tag with both
        /// markers is a repeat, while _GetBlockConditionType still reads its "+" or "-".
        /// </summary>
        private const string __QML_TAG_ID_REPEAT = "#";
        /// <summary>
        /// Exists marker: a condition block is kept only when rows are found. Inside a repeat tag
        /// it also allows copies when rows exist.
        /// </summary>
        private const string __QML_TAG_ID_EXISTS = "+";
        /// <summary>
        /// Not-exists marker: the block is kept, once, only when no rows are found. _TagToFieldName
        /// strips every "-" from a tag, not just a leading one.
        /// </summary>
        private const string __QML_TAG_ID_NOTEXISTS = "-";
        /// <summary>
        /// Suffix searched for in the second cell of a bookmark's table row to mark a labelled
        /// bookmark. _HandleLabelledBookmark removes every "name:NEXT" text from the table once it
        /// has filled it.
        /// </summary>
        private const string __QML_TAG_ID_LABELLED_BOOKMARK_NEXT = ":NEXT";
        /// <summary>
        /// Separates a bookmark's base name from the offset and tick suffix that _CopyContent adds
        /// to copies. _GetBookmarkNameToUse cuts a name at its first "_", so the data lookup uses
        /// only the text before it.
        /// </summary>
        private const string __QML_TAG_ID_REPEATED_BOOKMARK_SEPARATOR = "_";
        /// <summary>
        /// Integer codes of the link, reverse-link and long-text property types, matching the
        /// values of the enum below.
        /// </summary>
        private const int __OBJECTTYPEPROPERTYTYPE_LINK = (int)TsqObjectTypePropertyTypeType.otptObjectLinks;
        private const int __OBJECTTYPEPROPERTYTYPE_REVERSELINK = (int)TsqObjectTypePropertyTypeType.otptReverseObjectLinks;
        private const int __OBJECTTYPEPROPERTYTYPE_LONGTEXT = (int)TsqObjectTypePropertyTypeType.otptLongText;

        /// <summary>
        /// Property type codes read from the TYP column. Link and reverse-link values are joined
        /// from all rows, and long text may carry RTF.
        /// </summary>
        private enum TsqObjectTypePropertyTypeType
        {
            otptUndefined = -1,
            otptShortText = 0,
            otptNumber = 1,
            otptDateTime = 2,
            otptChoice = 3,
            otptObjectLinks = 4,
            otptPhysicalFile = 5,
            otptObjectTypeLinks = 6,
            otptObjectTypePropertyLinks = 7,
            otptEvent = 8,
            otptMultiChoice = 9,
            otptReverseObjectLinks = 10,
            otptLongText = 11,
            otptCounter = 12
        }

        private enum TsqLongTextFormat
        {
            ltfUndefined = -1,
            ltfPlainText = 0,
            ltfRichText = 1,
            ltfHTML = 2,
            ltfOpenXml = 3,
            ltfDoc = 4
        }


        /// <summary>
        /// Holds the loaded template while it is filled, and saves or exports the result; Generate
        /// disposes it in its finally block.
        /// </summary>
        private DevExpress.XtraRichEdit.RichEditDocumentServer FDocumentServer = new DevExpress.XtraRichEdit.RichEditDocumentServer();
        /// <summary>
        /// Main body of the server's document. _HandleRepeatParagraph compares against it, so the
        /// caret is moved only when the body is being filled.
        /// </summary>
        private Document FOutputDocument;
        /// <summary>
        /// Kept by Generate so that _WriteDocumentGenerationOutput can open its own connection
        /// afterwards.
        /// </summary>
        private string FConnectionString;
        /// <summary>
        /// Detail rows for the request. Lookups set Tables[0].DefaultView.RowFilter on the columns
        /// FLD, PID, PPTH and IRPTH, and read ID, IRPTH, PPTH, TYP, VTXT and VFIL from the rows
        /// they match.
        /// </summary>
        private DataSet FIRDetails = new DataSet();
        /// <summary>
        /// Template data. Generate reads the output type from OTYP of Tables[0].Rows[0], and the
        /// loader builds the document from this data.
        /// </summary>
        private DataSet FTemplateData = new DataSet();
        private LanvovoTemplateDataReader FTemplateDataReader = new LanvovoTemplateDataReader();
        private LanvovoTemplateDocumentLoader FTemplateDocumentLoader = new LanvovoTemplateDocumentLoader();
        /// <summary>
        /// Chooses both the save format and the tag brackets used by _QTagSymbol, so it must be set
        /// before any tag is parsed.
        /// </summary>
        private LanvovoDocumentTemplateOutputType FOutputType;
        /// <summary>
        /// Joined with newlines into the error message written for the request; only Generate's
        /// catch block adds to it.
        /// </summary>
        private List<string> FErrorMessages = new List<string>();
        /// <summary>
        /// Bookmark names already filled, or already copied as template content. It lives for the
        /// whole run, body and headers included, so a name is handled at most once. Copies get new,
        /// unique names, so they are still filled on their own.
        /// </summary>
        private List<string> FHandledBookmarkNameList = new List<string>();

        public LanvovoTemplateDocumentGenerator()
        {
          // With Skip, inserting content whose bookmark names already exist adds no same-named
          // bookmark. _CopyContent then recreates the copies' bookmarks under unique names.
          FDocumentServer.Options.Bookmarks.ConflictNameResolution =  DevExpress.XtraRichEdit.ConflictNameAction.Skip;
       }

        /// <summary>
        /// Turns MERGEFIELD fields into bracket tags. For example, the code " MERGEFIELD Name \*
        /// MERGEFORMAT " becomes "&lt;Name&gt;", or "[Name]" for XML output. It walks from the last
        /// field to the first because each replacement removes a field from the collection and
        /// shifts the positions after it.
        /// </summary>
        private void _ReplaceMailMergeFields(SubDocument ADocument)
        {
            for (int index = ADocument.Fields.Count - 1; index >= 0; index--)
            {
                Field field = ADocument.Fields[index];
                string resultstring = ADocument.GetText(field.CodeRange);
                if (resultstring.Contains("MERGEFIELD"))
                {
                    ADocument.Replace(field.Range, _QTagSymbol(LanvovoQTagSymbolPosition.qtspBegin) + resultstring.Replace("MERGEFIELD", "").Replace("\\* MERGEFORMAT", "").Replace("\\* Upper", "").Trim() + _QTagSymbol(LanvovoQTagSymbolPosition.qtspEnd));
                }
            }
        }


        /// <summary>
        /// Runs before each section is parsed, so merge fields are already tags when _HandleRange
        /// searches for brackets.
        /// </summary>
        private void _MakeBackwardCompatible(SubDocument ADocument)
        {
            _ReplaceMailMergeFields(ADocument);
        }
        /// <summary>
        /// XML output uses square brackets and every other type uses angle brackets. The same pair
        /// is used to convert merge fields, to strip tags down to field names and to build the tag
        /// regex in _HandleRange.
        /// </summary>
        private string _QTagSymbol(LanvovoQTagSymbolPosition APosition)
        {
            if (FOutputType == LanvovoDocumentTemplateOutputType.dtotXML)
            {
                switch (APosition)
                {
                    case LanvovoQTagSymbolPosition.qtspBegin: return "[";
                    case LanvovoQTagSymbolPosition.qtspEnd: return "]";
                    default: return "[";
                }
            }
            else
            {
                switch (APosition)
                {
                    case LanvovoQTagSymbolPosition.qtspBegin: return "<";
                    case LanvovoQTagSymbolPosition.qtspEnd: return ">";
                    default: return "<";
                }
            }
        }


        /// <summary>
        /// Starts the root scope with the parent chain [-1, 1] and the path "1;-1", which is what
        /// _ParentBlockIdsToString would make from that chain. Top-level lookups therefore try PID
        /// = 1, then PID = -1, then a parent-path suffix of "1;-1".
        /// </summary>
        private LanvovoAlverelReturnCode _GenerateSection(SubDocument ADocument, DataSet ATemplateDataSet, DocumentRange ARange)
        {
            _MakeBackwardCompatible(ADocument);
            LanvovoBlockId[] lParentBlockIDs = new LanvovoBlockId[2];
            lParentBlockIDs[0].Id = -1;
            lParentBlockIDs[0].IRPath = "";
            lParentBlockIDs[1].Id = 1;
            lParentBlockIDs[1].IRPath = "";
            string lParentPath = "1;-1";
            return _HandleRange(ADocument, ARange, lParentBlockIDs, lParentPath);
        }

        /// <summary>
        /// Fills the whole range of the given body, header or footer.
        /// </summary>
        private LanvovoAlverelReturnCode _GenerateSection(SubDocument ADocument, DataSet ATemplateDataSet)
        {
            return _GenerateSection(ADocument, ATemplateDataSet, ADocument.Range);
        }

        private bool _IsRepeatTag(string ATemplateTag)
        {
            return (ATemplateTag.Contains(__QML_TAG_ID_REPEAT));
        }

        /// <summary>
        /// Returns the index of the first later found range whose text equals the opening tag
        /// exactly, or -1 if there is none. For the ranges ["&lt;#Items&gt;", "&lt;Name&gt;",
        /// "&lt;#Items&gt;"] and an offset of 0 it returns 2. A nested block with the same tag text
        /// would close at the inner tag.
        /// </summary>
        private int _GetClosingTagIndex(SubDocument ADocument, DocumentRange[] ADocumentRanges, string ATemplateTag, int ARangeOffsetIndex)
        {
            int lResult = -1;
            for (int index = ARangeOffsetIndex + 1; ((index < ADocumentRanges.Length) && (lResult == -1)); index++)
            {
                if (ADocument.GetText(ADocumentRanges[index]) == ATemplateTag)
                    lResult = index;
            }
            return lResult;
        }

        /// <summary>
        /// Removes markers and brackets anywhere in the string. For example, "&lt;#Items&gt;" and
        /// "&lt;+Items&gt;" both become "Items".
        /// </summary>
        private string _TagToFieldName(string ATemplateTag)
        {
            return ATemplateTag
                .Replace(__QML_TAG_ID_REPEAT, "")
                .Replace(__QML_TAG_ID_EXISTS, "")
                .Replace(__QML_TAG_ID_NOTEXISTS, "")
                .Replace(_QTagSymbol(LanvovoQTagSymbolPosition.qtspBegin), "")
                .Replace(_QTagSymbol(LanvovoQTagSymbolPosition.qtspEnd), "");
        }

        /// <summary>
        /// Builds a DataView filter with single quotes doubled. In context, it matches rows whose
        /// PID is the chain entry AOffset steps from the innermost one: with the chain [-1, 1, 42],
        /// offset 0 gives PID = 42 and offset 2 gives PID = -1. Out of context, it matches the
        /// field name only and excludes rows whose IRPTH starts with the non-blank IRPath of any
        /// chain entry except the first.
        /// </summary>
        private string _GetRowFilter(string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, int AParentOffset, bool AOutOfContext)
        {
            string lTemplateTag = _TagToFieldName(ATemplateTag).Replace("'", "''");
            if (!AOutOfContext)
            {
                long lParentId = AParentBlockIDs[AParentBlockIDs.Length - 1 - AParentOffset].Id;
                return "FLD = '" + lTemplateTag + "' AND PID = " + lParentId.ToString();
            }
            else
            {
                string lRowFilter = "FLD = '" + lTemplateTag + "'";
                for (int index = AParentBlockIDs.Length - 1; index > 0; index--)
                {
                    if (AParentBlockIDs[index].IRPath.Trim() != "")
                    {
                        lRowFilter += " AND  IRPTH NOT LIKE '" + AParentBlockIDs[index].IRPath.Replace("'", "''") + "%'";
                    }
                }
                return lRowFilter;
            }
        }

        /// <summary>
        /// Joins the ids innermost first, separated by ";". For example, [-1, 1, 42] gives
        /// "42;1;-1".
        /// </summary>
        private string _ParentBlockIdsToString(LanvovoBlockId[] AParentBlockIDs)
        {
            string lResult = "";
            foreach (LanvovoBlockId lParentBlockId in AParentBlockIDs)
            {
                if (lResult != "")
                { lResult = ";" + lResult; }
                lResult = lParentBlockId.Id + lResult;
            }
            return lResult;
        }

        /// <summary>
        /// Matches rows whose PPTH ends with ";" followed by the current path. For example, the
        /// path "42;1;-1" matches a PPTH of "7;42;1;-1". The chain argument is not used in the
        /// filter.
        /// </summary>
        private string _GetParentPathRowFilter(string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            string lTemplateTag = _TagToFieldName(ATemplateTag).Replace("'", "''");
            return "FLD = '" + lTemplateTag + "' AND  PPTH LIKE '%;" + AParentPath + "'";
        }

        /// <summary>
        /// "+" is tested first, so a tag holding both markers counts as exists.
        /// </summary>
        private LanvovoBlockConditionType _GetBlockConditionType(string ATemplateTag)
        {
            if (ATemplateTag.Contains(__QML_TAG_ID_EXISTS))
                return LanvovoBlockConditionType.bctExists;
            else if (ATemplateTag.Contains(__QML_TAG_ID_NOTEXISTS))
                return LanvovoBlockConditionType.bctNotExists;
            else
                return LanvovoBlockConditionType.bctNone;
        }

        /// <summary>
        /// Inserts a copy of ARange at APosition and returns the inserted range. The source
        /// bookmarks are read before the insert. Every source name is marked as handled, so
        /// _HandleRange will not fill the template's own bookmark. Each one not skipped and not
        /// starting with "_" is recreated on the copy at the same relative offset. The update block
        /// is closed in finally even if a step throws.
        /// </summary>
        private DocumentRange _CopyContent(SubDocument ADocument, DocumentPosition APosition, DocumentRange ARange, string ASkipBookmarkName)
        {
            DocumentRange lResult = null;
            ADocument.BeginUpdate();
            try
            {
                ReadOnlyBookmarkCollection lBookmarks = ADocument.Bookmarks.Get(ARange);
                int lContentLength = ARange.Length;
                lResult = ADocument.InsertDocumentContent(APosition, ARange);
                for (int index = 0; index < lBookmarks.Count; index++)
                {
                    if (!FHandledBookmarkNameList.Contains(lBookmarks[index].Name))
                    {
                        FHandledBookmarkNameList.Add(lBookmarks[index].Name);
                    }
                    if ((lBookmarks[index].Name != ASkipBookmarkName) && (lBookmarks[index].Name[0] != '_'))
                    {
                        // For example, a bookmark 5 characters after the source start, copied to
                        // 200, lands at 205 and is named "Photo_205" followed by the masked,
                        // non-negative tick count.
                        int lContentOffset = lBookmarks[index].Range.Start.ToInt() - ARange.Start.ToInt();
                        int lInsertedContentOffset = lResult.Start.ToInt() + lContentOffset;
                        ADocument.Bookmarks.Create(ADocument.CreateRange(lInsertedContentOffset, lBookmarks[index].Range.Length), lBookmarks[index].Name + __QML_TAG_ID_REPEATED_BOOKMARK_SEPARATOR + lInsertedContentOffset.ToString() + (System.Environment.TickCount & Int32.MaxValue).ToString());
                    }
                }
            }
            finally
            {
                ADocument.EndUpdate();
            }
            return lResult;
        }

        /// <summary>
        /// A block inside one cell is repeated as paragraphs within that cell.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatCell(SubDocument ADocument, TableCell ACellToRepeat, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            return _HandleRepeatParagraph(ADocument, ATemplateTag, AParentBlockIDs, AParentPath, ARange, ADataTable);
        }

        /// <summary>
        /// Repeats a block that spans several rows of one table. Each data row gets one copy of all
        /// the block rows, with the tag text removed, and each copy is filled with the chain
        /// extended by that row. The template rows are removed at the end. Copies are made only
        /// when the block's last row index is above 0.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatRows(SubDocument ADocument, List<TableRow> ARowsToRepeat, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            Table lTable = ARowsToRepeat[0].Table;
            // Distance of the block's last row from the table end. It lets each round find its
            // insertion point again as rows are added. For example, with 10 rows and the block in
            // rows 3–4 the distance is 6: the first copy goes after row 4, and after two new rows
            // the next goes after row 12 − 6 = 6.
            int lInsertAfterRowIndexOffset = lTable.Rows.Count - ARowsToRepeat[ARowsToRepeat.Count - 1].Index;
            int lInsertAfterRowIndex = ARowsToRepeat[ARowsToRepeat.Count - 1].Index;
            TableRow lInsertedRow = null;
            LanvovoBlockConditionType lBlockConditionType = _GetBlockConditionType(ATemplateTag);

            if (ADataTable.Rows.Count > 0)
            {
                if (new LanvovoBlockConditionType[] { LanvovoBlockConditionType.bctNone, LanvovoBlockConditionType.bctExists }.Contains(lBlockConditionType) && lInsertAfterRowIndex > 0)
                {
                    for (int rowIndex = 0; ((rowIndex < ADataTable.Rows.Count) && (lResult == LanvovoAlverelReturnCode.nbrcOK)); rowIndex++)
                    {
                        int lInsertionStart = 0;
                        int lInsertionEnd = 0;
                        lInsertedRow = null;
                        lInsertAfterRowIndex = lTable.Rows.Count - lInsertAfterRowIndexOffset;
                        for (int index = 0; index < ARowsToRepeat.Count; index++)
                        {
                            if (lInsertedRow != null)
                            {
                                lInsertAfterRowIndex = lInsertedRow.Index;
                            }
                            // Each later row of a copy goes right after the row inserted before
                            // it, so the copy keeps the template's row order.
                            TableRow lRow = lTable.Rows.InsertAfter(lInsertAfterRowIndex);
                            if (index == 0)
                            {
                                lInsertionStart = lRow.Range.Start.ToInt();
                            }
                            for (int cellIndex = 0; cellIndex < lRow.Cells.Count; cellIndex++)
                            {
                                // Cells are copied pairwise by index, so this relies on the
                                // inserted row having the same number of cells as the template row
                                // it copies.
                                DocumentRange lInsertionRange = _CopyContent(ADocument, lRow.Cells[cellIndex].ContentRange.Start, ARowsToRepeat[index].Cells[cellIndex].ContentRange, "");
                                ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, lInsertionRange);
                            }
                            if (index == ARowsToRepeat.Count - 1)
                            {
                                lInsertionEnd = lRow.Range.End.ToInt();
                            }
                            lInsertedRow = lRow;
                        }

                        // One range from the start of the first copied row to the end of the last
                        // one, so nested tags in any of the copied rows are found together.
                        DocumentRange lParagraphRange = ADocument.CreateRange(lInsertionStart, lInsertionEnd - lInsertionStart);
                        // The (long) unboxing needs the ID column to hold Int64 values. IRPTH
                        // becomes the new chain entry's path for out-of-context lookups.
                        LanvovoBlockId lParentBlockId = new LanvovoBlockId((long)ADataTable.Rows[rowIndex]["ID"], ADataTable.Rows[rowIndex]["IRPTH"].ToString());
                        LanvovoBlockId[] lNewBlockIDs = AParentBlockIDs.Append(lParentBlockId).ToArray();
                        // The child path is the row's ID put in front of its own PPTH, the same
                        // innermost-first order used by _ParentBlockIdsToString.
                        string lNewParentPath = ADataTable.Rows[rowIndex]["ID"].ToString() + ";" + ADataTable.Rows[rowIndex]["PPTH"].ToString();

                        lResult = _HandleRange(ADocument, lParagraphRange, lNewBlockIDs, lNewParentPath);
                    }
                }
            }
            else
            {
                // With no rows, only a not-exists block is shown, once, and filled with the
                // unchanged chain and path.
                if (lBlockConditionType == LanvovoBlockConditionType.bctNotExists)
                {
                    int lInsertionStart = 0;
                    int lInsertionEnd = 0;
                    for (int index = 0; index < ARowsToRepeat.Count; index++)
                    {
                        TableRow lRow = lTable.Rows.InsertAfter(lInsertAfterRowIndex);
                        if (index == 0)
                        {
                            lInsertionStart = lRow.Range.Start.ToInt();
                        }
                        for (int cellindex = 0; cellindex < lRow.Cells.Count; cellindex++)
                        {
                            DocumentRange lInsertionRange = _CopyContent(ADocument, lRow.Cells[cellindex].ContentRange.Start, ARowsToRepeat[index].Cells[cellindex].ContentRange, "");
                            ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, lInsertionRange);
                        }
                        if (index == ARowsToRepeat.Count - 1)
                        {
                            lInsertionEnd = lRow.Range.End.ToInt();
                        }

                        lInsertAfterRowIndex = lRow.Index;
                    }
                    DocumentRange lParagraphRange = ADocument.CreateRange(lInsertionStart, lInsertionEnd - lInsertionStart);
                    lResult = _HandleRange(ADocument, lParagraphRange, AParentBlockIDs, AParentPath);
                }
            }

            // Removes the template rows from last to first, so the indexes still to be read stay
            // valid.
            for (int index = ARowsToRepeat.Count - 1; (index >= 0); index--)
            {
                lTable.Rows.RemoveAt(ARowsToRepeat[index].Index);
            }

            return lResult;
        }

        /// <summary>
        /// Same as _HandleRepeatRows for a block in a single row. Copies are inserted after the
        /// template row in data order, using the distance from the table end to find the last copy,
        /// and the template row is removed at the end. Its index is unchanged by then, because
        /// every copy goes after it.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatRow(SubDocument ADocument, TableRow ARowToRepeat, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            int lInsertAfterRowIndex = ARowToRepeat.Index;
            Table lTable = ARowToRepeat.Table;
            LanvovoBlockConditionType lBlockConditionType = _GetBlockConditionType(ATemplateTag);

            if (ADataTable.Rows.Count > 0)
            {
                if (new LanvovoBlockConditionType[] { LanvovoBlockConditionType.bctNone, LanvovoBlockConditionType.bctExists }.Contains(lBlockConditionType) && lInsertAfterRowIndex >= 0)
                {
                    int lInsertAfterRowIndexOffset = lTable.Rows.Count - lInsertAfterRowIndex;
                    for (int rowIndex = 0; ((rowIndex < ADataTable.Rows.Count) && (lResult == LanvovoAlverelReturnCode.nbrcOK)); rowIndex++)
                    {
                        lInsertAfterRowIndex = lTable.Rows.Count - lInsertAfterRowIndexOffset;
                        TableRow lRow = lTable.Rows.InsertAfter(lInsertAfterRowIndex);
                        for (int cellIndex = 0; cellIndex < lRow.Cells.Count; cellIndex++)
                        {
                            DocumentRange lInsertionRange = _CopyContent(ADocument, lRow.Cells[cellIndex].ContentRange.Start, ARowToRepeat.Cells[cellIndex].ContentRange, "");
                            ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, lInsertionRange);
                        }

                        LanvovoBlockId lParentBlockId = new LanvovoBlockId((long)ADataTable.Rows[rowIndex]["ID"], ADataTable.Rows[rowIndex]["IRPTH"].ToString());
                        LanvovoBlockId[] lNewBlockIDs = AParentBlockIDs.Append(lParentBlockId).ToArray();
                        string lNewParentPath = ADataTable.Rows[rowIndex]["ID"].ToString() + ";" + ADataTable.Rows[rowIndex]["PPTH"].ToString();

                        lResult = _HandleRange(ADocument, lRow.Range, lNewBlockIDs, lNewParentPath);
                    }
                }
            }
            else
            {
                if (lBlockConditionType == LanvovoBlockConditionType.bctNotExists)
                {
                    TableRow lRow = lTable.Rows.InsertAfter(lInsertAfterRowIndex);
                    for (int index = 0; index < lRow.Cells.Count; index++)
                    {
                        DocumentRange lInsertionRange = _CopyContent(ADocument, lRow.Cells[index].ContentRange.Start, ARowToRepeat.Cells[index].ContentRange, "");
                        ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, lInsertionRange);
                    }
                    lResult = _HandleRange(ADocument, lRow.Range, AParentBlockIDs, AParentPath);
                }
            }

            // Removed whether or not any copy was made, so a block whose condition fails
            // disappears with its row.
            lTable.Rows.RemoveAt(ARowToRepeat.Index);

            return lResult;
        }

        /// <summary>
        /// If the range starts in the first cell of a row and ends in the last cell of a row, it
        /// removes those whole rows, last first. Any other range, including one outside a table, is
        /// deleted as text.
        /// </summary>
        private void _DeleteRange(SubDocument ADocument, DocumentRange ARange)
        {
            TableCell lStartCell = ADocument.Tables.GetTableCell(ARange.Start);
            TableCell lEndCell = null;
            if (lStartCell != null)
            {
                lEndCell = ADocument.Tables.GetTableCell(ARange.End);
            }
            if ((lStartCell == null) || (lEndCell == null) || (lStartCell.Row.FirstCell != lStartCell) || (lEndCell.Row.LastCell != lEndCell))
            {
                ADocument.Delete(ARange);
            }
            else
            {
                List<TableRow> lRows = new List<TableRow>();
                TableRow lCurrentRow = lStartCell.Row;
                lRows.Add(lCurrentRow);
                while (lCurrentRow != lEndCell.Row)
                {
                    lCurrentRow = lCurrentRow.Next;
                    lRows.Add(lCurrentRow);
                }
                for (int index = lRows.Count - 1; index >= 0; index--)
                {
                    lStartCell.Table.Rows.RemoveAt(lRows[index].Index);
                }
            }
        }

        /// <summary>
        /// Repeats a paragraph block: the content between the opening and closing tags is copied
        /// after the block once per row, each copy after the previous one, and each copy is filled
        /// with the extended chain. The original block, tags included, is then deleted.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatParagraph(SubDocument ADocument, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            DocumentRange lInsertRange = null;
            int lParagraphStart = ARange.Start.ToInt();
            int lParagraphEnd = ARange.End.ToInt();
            int lParagraphLength = ARange.Length;
            int lContentStart;
            int lContentLength;
            DocumentRange lNewParagraphRange = null;
            LanvovoBlockConditionType lBlockConditionType = _GetBlockConditionType(ATemplateTag);

            if (ADataTable.Rows.Count > 0)
            {
                if (new LanvovoBlockConditionType[] { LanvovoBlockConditionType.bctNone, LanvovoBlockConditionType.bctExists }.Contains(lBlockConditionType))
                {
                    DocumentPosition lInsertPosition = null;
                    for (int rowIndex = 0; ((rowIndex < ADataTable.Rows.Count) && (lResult == LanvovoAlverelReturnCode.nbrcOK)); rowIndex++)
                    {
                        if (lInsertRange == null)
                        {
                            lInsertPosition = ARange.End;
                        }
                        else
                        {
                            lInsertPosition = lInsertRange.End;
                        }
                        // Headers and footers are separate sub-documents, so the caret is moved
                        // only while the main body is filled.
                        if (ADocument == FOutputDocument)
                        {
                            FOutputDocument.CaretPosition = lInsertPosition;
                        }

                        // Both tags have the same text, so the same length is cut from each end.
                        // For example, a block at 100 of length 40 with "<#Items>" (8 characters)
                        // gives content from 108 with length 140 − 108 − 8 = 24.
                        lContentStart = lParagraphStart + ATemplateTag.Length;
                        lContentLength = lParagraphEnd - lContentStart - ATemplateTag.Length;
                        lNewParagraphRange = ADocument.CreateRange(lContentStart, lContentLength);
                        lInsertRange = _CopyContent(ADocument, lInsertPosition, lNewParagraphRange, "");

                        LanvovoBlockId lParentBlockId = new LanvovoBlockId((long)ADataTable.Rows[rowIndex]["ID"], ADataTable.Rows[rowIndex]["IRPTH"].ToString());
                        LanvovoBlockId[] lNewBlockIDs = AParentBlockIDs.Append(lParentBlockId).ToArray();
                        string lNewParentPath = ADataTable.Rows[rowIndex]["ID"].ToString() + ";" + ADataTable.Rows[rowIndex]["PPTH"].ToString();

                        lResult = _HandleRange(ADocument, lInsertRange, lNewBlockIDs, lNewParentPath);
                    }
                }
            }
            else
            {
                if (lBlockConditionType == LanvovoBlockConditionType.bctNotExists)
                {
                    lContentStart = lParagraphStart + ATemplateTag.Length;
                    lContentLength = lParagraphEnd - lContentStart - ATemplateTag.Length;
                    lNewParagraphRange = ADocument.CreateRange(lContentStart, lContentLength);
                    lInsertRange = _CopyContent(ADocument, ARange.End, lNewParagraphRange, "");
                    lResult = _HandleRange(ADocument, lInsertRange, AParentBlockIDs, AParentPath);
                }
            }

            // Rebuilt from the saved start and length. Copies are inserted after the block, so its
            // position is unchanged by them.
            lNewParagraphRange = ADocument.CreateRange(lParagraphStart, lParagraphLength);
            _DeleteRange(ADocument, lNewParagraphRange);

            return lResult;
        }

        /// <summary>
        /// Looks up rows once with the current chain. Exists keeps the block only when rows are
        /// found, and not-exists only when none are found. A kept block has its tags stripped and
        /// is filled with the unchanged chain; otherwise the whole block is deleted.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleConditionTag(SubDocument ADocument, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            DataTable lDataTable = _GetDataTable(ATemplateTag, AParentBlockIDs, AParentPath);
            if (_GetBlockConditionType(ATemplateTag) == LanvovoBlockConditionType.bctExists)
            {
                if (lDataTable.Rows.Count > 0)
                {
                    // The closing tag has the same text as the opening one, so this one call
                    // removes both, along with any other copy of that text inside the block.
                    ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, ARange);
                    lResult = _HandleRange(ADocument, ARange, AParentBlockIDs, AParentPath);
                }
                else
                {
                    _DeleteRange(ADocument, ARange);
                }
            }
            else
            {
                if (lDataTable.Rows.Count == 0)
                {
                    ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, ARange);
                    lResult = _HandleRange(ADocument, ARange, AParentBlockIDs, AParentPath);
                }
                else
                {
                    _DeleteRange(ADocument, ARange);
                }
            }

            return lResult;
        }

        /// <summary>
        /// Picks the repeat form from where the block's ends are. If both are in the same cell of a
        /// table with more than one column, it repeats paragraphs inside the cell. If they are in
        /// one row, it repeats that row. If they are in different rows, it collects the rows by
        /// walking Next from the start row to the end row.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatTag(SubDocument ADocument, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            DataTable lDataTable = _GetDataTable(ATemplateTag, AParentBlockIDs, AParentPath);
            TableCell lStartCell = ADocument.Tables.GetTableCell(ARange.Start);
            TableCell lEndCell = ADocument.Tables.GetTableCell(ARange.End);

            // A block with only one end in a table is repeated as paragraphs.
            if ((lStartCell != null) && (lEndCell != null))
            {
                if ((lStartCell == lEndCell) && (lStartCell.Table.FirstRow.Cells.Count > 1))
                {
                    lResult = _HandleRepeatCell(ADocument, lStartCell, ATemplateTag, AParentBlockIDs, AParentPath, ARange, lDataTable);
                }
                else if (lStartCell.Row == lEndCell.Row)
                {
                    lResult = _HandleRepeatRow(ADocument, lStartCell.Row, ATemplateTag, AParentBlockIDs, AParentPath, ARange, lDataTable);
                }
                else
                {
                    List<TableRow> lRows = new List<TableRow>();
                    TableRow lCurrentRow = lStartCell.Row;
                    lRows.Add(lCurrentRow);
                    while (lCurrentRow != lEndCell.Row)
                    {
                        lCurrentRow = lCurrentRow.Next;
                        lRows.Add(lCurrentRow);
                    }
                    lResult = _HandleRepeatRows(ADocument, lRows, ATemplateTag, AParentBlockIDs, AParentPath, ARange, lDataTable);
                }
            }
            else
            {
                lResult = _HandleRepeatParagraph(ADocument, ATemplateTag, AParentBlockIDs, AParentPath, ARange, lDataTable);
            }

            return lResult;
        }

        /// <summary>
        /// A value counts as binary when VFIL is not null; it is checked before any text.
        /// </summary>
        private bool _IsBlobType(DataRow ARow)
        {
            return !ARow["VFIL"].Equals(DBNull.Value);
        }

        /// <summary>
        /// A value counts as rich text only when TYP is long text and VTXT, after leading
        /// whitespace, begins with "{\rtf" by ordinal comparison. The enum cast needs TYP to hold a
        /// boxed Int32.
        /// </summary>
        private bool _IsRichTextType(DataRow ARow)
        {
            if ((TsqObjectTypePropertyTypeType)ARow["TYP"] == TsqObjectTypePropertyTypeType.otptLongText &&
                !ARow["VTXT"].Equals(DBNull.Value) &&
                ((String)ARow["VTXT"]).TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal))
                return true;
            else
                return false;
        }

        private bool _IsTextType(DataRow ARow)
        {
            return !ARow["VTXT"].Equals(DBNull.Value);
        }


        /// <summary>
        /// Replaces a plain tag within its own range. Link and reverse-link types join the VTXT of
        /// every row. Otherwise the first row is used, by the first matching case: a binary value
        /// as an inline picture, rich text as inserted RTF, or text as plain text; anything else
        /// gives an empty string. With no rows, the tag is removed.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleNonRepeatTag(SubDocument ADocument, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            DataTable lDataTable = _GetDataTable(ATemplateTag, AParentBlockIDs, AParentPath);
            if (lDataTable.Rows.Count > 0)
            {
                if ((TsqObjectTypePropertyTypeType)lDataTable.Rows[0]["TYP"] == TsqObjectTypePropertyTypeType.otptObjectLinks || (TsqObjectTypePropertyTypeType)lDataTable.Rows[0]["TYP"] == TsqObjectTypePropertyTypeType.otptReverseObjectLinks)
                {
                    String lCombinedValueList = "";
                    foreach (DataRow row in lDataTable.Rows)
                    {
                        if (lCombinedValueList != "")
                            lCombinedValueList = lCombinedValueList + ", ";
                        // For example, rows "A", "B" and "C" give "A, B, C".
                        lCombinedValueList += row["VTXT"].ToString();
                    }
                    ADocument.ReplaceAll(ATemplateTag, lCombinedValueList, SearchOptions.None, ARange);
                }
                else
                {
                    DataRow lRow = lDataTable.Rows[0];
                    if (_IsBlobType(lRow))
                    {
                        // The start is saved before the delete, and the picture goes where the tag
                        // was.
                        DocumentPosition lPosition = ARange.Start;
                        _DeleteRange(ADocument, ARange);
                        MemoryStream lMemoryStream = new MemoryStream((byte[])lRow["VFIL"]);
                        Shape lShape = ADocument.Shapes.InsertPicture(lPosition, DocumentImageSource.FromStream(lMemoryStream));
                        lShape.TextWrapping = TextWrappingType.Inline;
                    }
                    else if (_IsRichTextType(lRow))
                    {
                        // For each occurrence, the tag text is removed and the RTF is inserted at
                        // its start, so formatting from the value replaces the tag.
                        foreach (DocumentRange lRange in ADocument.FindAll(ATemplateTag, SearchOptions.None, ARange))
                        {
                            ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, lRange);
                            ADocument.InsertRtfText(lRange.Start, lRow["VTXT"].ToString());
                        }
                    }
                    else
                        if (_IsTextType(lRow))
                    {
                        ADocument.ReplaceAll(ATemplateTag, lRow["VTXT"].ToString(), SearchOptions.None, ARange);
                    }
                    else
                    {
                        ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, ARange);
                    }
                }
            }
            else
            {
                ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, ARange);
            }
            return lResult;
        }

        /// <summary>
        /// Returns the base name before the first "_". For example, "Photo_20512345" gives "Photo",
        /// and "Photo" stays as it is. A copy is therefore looked up under its template name.
        /// </summary>
        private string _GetBookmarkNameToUse(string ABookmarkName)
        {
            if (ABookmarkName.Contains(__QML_TAG_ID_REPEATED_BOOKMARK_SEPARATOR))
            {
                return ABookmarkName.Substring(0, ABookmarkName.IndexOf(__QML_TAG_ID_REPEATED_BOOKMARK_SEPARATOR));
            }
            else
            {
                return ABookmarkName;
            }
        }

        private bool _ContainsParentIdInArray(LanvovoBlockId[] AParentBlockIDs, long AParentId)
        {
            bool lResult = false;
            for (int index = 0; index < AParentBlockIDs.Length; index++)
            {
                if (AParentBlockIDs[index].Id == AParentId)
                {
                    lResult = true;
                    break;
                }
            }
            return lResult;
        }

        /// <summary>
        /// Finds rows for a tag in three steps, stopping at the first that gives rows. First it
        /// tries PID equal to each chain id, from the innermost out: for [-1, 1, 42] that is 42,
        /// then 1, then -1. Next it tries the parent-path suffix, and last the out-of-context
        /// filter. ToTable copies the rows, so later filter changes on the shared view do not
        /// affect the result.
        /// </summary>
        private DataTable _GetDataTable(string ATagName, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            DataTable lDataTable = null;
            for (int offset = 0; offset < AParentBlockIDs.Length; offset++)
            {
                FIRDetails.Tables[0].DefaultView.RowFilter = _GetRowFilter(ATagName, AParentBlockIDs, offset, false);
                lDataTable = FIRDetails.Tables[0].DefaultView.ToTable();
                if (lDataTable.Rows.Count > 0)
                    break;
            }
            if (lDataTable == null || lDataTable.Rows.Count == 0)
            {
                FIRDetails.Tables[0].DefaultView.RowFilter = _GetParentPathRowFilter(ATagName, AParentBlockIDs, AParentPath);
                lDataTable = FIRDetails.Tables[0].DefaultView.ToTable();
            }
            if (lDataTable == null || lDataTable.Rows.Count == 0)
            {
                FIRDetails.Tables[0].DefaultView.RowFilter = _GetRowFilter(ATagName, AParentBlockIDs, 0, true);
                lDataTable = FIRDetails.Tables[0].DefaultView.ToTable();
            }
            return lDataTable;
        }

        /// <summary>
        /// Returns the next cell of the table's last row, moving left to right, and appends a row
        /// when that row is full. Starting from -1 on a 3-cell row, it gives cells 0, 1 and 2, then
        /// a new row's cell 0.
        /// </summary>
        private TableCell _GetNextCellToUse(Table ATable, ref int ALastUsedIndex)
        {
            if (ALastUsedIndex < ATable.LastRow.Cells.Count - 1)
            {
                ALastUsedIndex += 1;
                return ATable.LastRow.Cells[ALastUsedIndex];
            }
            else
            {
                TableRow lRow = ATable.Rows.Append();
                ALastUsedIndex = 0;
                return lRow.Cells[ALastUsedIndex];
            }
        }

        /// <summary>
        /// Fills a labelled bookmark inside a table cell. It appends an empty row, then gives each
        /// data row the next free cell, starting in that new row. It copies the bookmark's cell
        /// there, without this bookmark, so the copy is not filled again, and fills it with the
        /// extended chain. Finally it removes the template row and every ":NEXT" marker in the
        /// table. Outside a table it does nothing.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleLabelledBookmark(SubDocument ADocument, Bookmark ABookmark, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            TableCell lCell = ADocument.Tables.GetTableCell(ABookmark.Range.Start);
            if (lCell != null)
            {
                Table lTable = lCell.Table;

                string lBookmarkName = _GetBookmarkNameToUse(ABookmark.Name);
                DataTable lDataTable = _GetDataTable(lBookmarkName, AParentBlockIDs, AParentPath);
                lTable.Rows.Append();
                int lLastUsedCellIndex = -1;
                for (int index = 0; ((index < lDataTable.Rows.Count) && (lResult == LanvovoAlverelReturnCode.nbrcOK)); index++)
                {
                    DataRow lRow = lDataTable.Rows[index];
                    TableCell lCellToUse = _GetNextCellToUse(lTable, ref lLastUsedCellIndex);
                    _CopyContent(ADocument, lCellToUse.ContentRange.Start, lCell.ContentRange, ABookmark.Name);
                    LanvovoBlockId lParentBlockId = new LanvovoBlockId((long)lDataTable.Rows[index]["ID"], lDataTable.Rows[index]["IRPTH"].ToString());
                    LanvovoBlockId[] lNewBlockIDs = AParentBlockIDs.Append(lParentBlockId).ToArray();
                    string lNewParentPath = lDataTable.Rows[index]["ID"].ToString() + ";" + lDataTable.Rows[index]["PPTH"].ToString();
                    lResult = _HandleRange(ADocument, lCellToUse.ContentRange, lNewBlockIDs, lNewParentPath);
                }
                lTable.Rows.RemoveAt(lCell.Row.Index);

                ADocument.ReplaceAll(lBookmarkName + __QML_TAG_ID_LABELLED_BOOKMARK_NEXT, "", SearchOptions.None, lTable.Range);
            }
            return lResult;
        }

        /// <summary>
        /// Sets the height, at least 1, and derives the width from the original ratio, then
        /// recomputes the height from that rounded width. For example, an original of 300×200 with
        /// a new height of 101 gives a width of int(1.5 × 101) = 151 and a height of int(151 × 200
        /// / 300) = 100.
        /// </summary>
        public void RecalculateSizeWithLockAspectRatio(Shape shape, int ANewHeight)
        {
            int newHeight = Math.Max(ANewHeight, 1);
            int newWidth = -1;
            if (shape.OriginalSize.Height != 0)
                newWidth = Math.Max((int)(((double)shape.OriginalSize.Width / (double)shape.OriginalSize.Height) * newHeight), 1);
            if (shape.OriginalSize.Width != 0)
                newHeight = Math.Max((int)(((double)shape.OriginalSize.Height / (double)shape.OriginalSize.Width) * newWidth), 1);
            shape.Size = new System.Drawing.SizeF(newWidth, newHeight);
        }

        /// <summary>
        /// Fills a bookmark from the first matching row. A binary value replaces the picture
        /// already inside the bookmark, keeping its height and ratio; with no picture shape there,
        /// nothing changes. A text value replaces the bookmark's range. With no rows, the
        /// bookmark's content is deleted.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleNonLabelledBookmark(SubDocument ADocument, Bookmark ABookmark, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            DataTable lDataTable = _GetDataTable(_GetBookmarkNameToUse(ABookmark.Name), AParentBlockIDs, AParentPath);
            if (lDataTable.Rows.Count > 0)
            {
                DataRow lRow = lDataTable.Rows[0];
                if (_IsBlobType(lRow))
                {
                    MemoryStream lMemoryStream = new MemoryStream((byte[])lRow["VFIL"]);
                    ReadOnlyShapeCollection lShapes = ADocument.Shapes.Get(ABookmark.Range);
                    if ((lShapes.Count > 0) && (lShapes[0].Type == ShapeType.Picture))
                    {
                        // The old height is saved before the picture is swapped, so the new image
                        // is scaled to the height the template gave it.
                        float lImageHeight = lShapes[0].Height;
                        DocumentImageSource fromStream = DocumentImageSource.FromStream(lMemoryStream);
                        if (fromStream != null)
                        {
                            lShapes[0].PictureFormat.SetPicture(fromStream);
                            lShapes[0].LockAspectRatio = false;
                            lShapes[0].LockAspectRatio = true;
                            RecalculateSizeWithLockAspectRatio(lShapes[0], (int)lImageHeight);
                            return lResult;
                        }
                    }
                }
                else
                {
                    if (_IsTextType(lRow))
                    {
                        ADocument.Replace(ABookmark.Range, lRow["VTXT"].ToString());
                        return lResult;
                    }
                }
            }
            else
                ADocument.Delete(ABookmark.Range);
            return lResult;
        }

        /// <summary>
        /// True only for a bookmark that starts in a table cell whose row has at least two cells,
        /// with "basename:NEXT" found in the second cell.
        /// </summary>
        private bool _IsLabelledBookmark(SubDocument ADocument, Bookmark ABookmark)
        {
            bool lResult = false;
            TableCell lCell = ADocument.Tables.GetTableCell(ABookmark.Range.Start);
            if (lCell != null)
            {
                string lBookmarkName = _GetBookmarkNameToUse(ABookmark.Name);
                if (((lCell.Row.Cells.Count > 1) && (ADocument.FindAll(lBookmarkName + __QML_TAG_ID_LABELLED_BOOKMARK_NEXT, SearchOptions.None, lCell.Row.Cells[1].ContentRange).Length > 0)))
                {
                    lResult = true;
                }
            }
            return lResult;
        }

        private LanvovoAlverelReturnCode _HandleBookmark(SubDocument ADocument, Bookmark ABookmark, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            if (_IsLabelledBookmark(ADocument, ABookmark))
            {
                lResult = _HandleLabelledBookmark(ADocument, ABookmark, AParentBlockIDs, AParentPath);
            }
            else
            {
                lResult = _HandleNonLabelledBookmark(ADocument, ABookmark, AParentBlockIDs, AParentPath);
            }

            return lResult;
        }

        /// <summary>
        /// The repeat marker wins over the condition markers; a tag with neither is a plain value.
        /// </summary>
        private LanvovoBlockType _GetBlockType(string ATemplateTag)
        {
            if (ATemplateTag.Contains(__QML_TAG_ID_REPEAT))
            {
                return LanvovoBlockType.btRepeat;
            }
            else if ((ATemplateTag.Contains(__QML_TAG_ID_EXISTS)) || (ATemplateTag.Contains(__QML_TAG_ID_NOTEXISTS)))
            {
                return LanvovoBlockType.btCondition;
            }
            else
            {
                return LanvovoBlockType.btNone;
            }
        }

        /// <summary>
        /// Names starting with "_", such as hidden bookmarks, are never filled, and _CopyContent
        /// does not recreate them either.
        /// </summary>
        private bool _CanHandleBookmark(Bookmark ABookmark)
        {
            return !ABookmark.Name.StartsWith("_");
        }

        /// <summary>
        /// Fills a range in three passes, each stopping at the first result that is not OK.
        /// Labelled bookmarks come first, so their cells are copied with the tags still in place
        /// and filled once per row. Bracketed tags come second, in document order. Other bookmarks
        /// come last, read again because the earlier passes added and removed bookmarks.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRange(SubDocument ADocument, DocumentRange ARange, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;

            ReadOnlyBookmarkCollection lBookmarks = ADocument.Bookmarks.Get(ARange);
            for (int index = 0; ((index < lBookmarks.Count) && (lResult == LanvovoAlverelReturnCode.nbrcOK)); index++)
            {
                if (_CanHandleBookmark(lBookmarks[index]))
                {
                    if (_IsLabelledBookmark(ADocument, lBookmarks[index]))
                    {
                        if (!FHandledBookmarkNameList.Contains(lBookmarks[index].Name))
                        {
                            FHandledBookmarkNameList.Add(lBookmarks[index].Name);
                            lResult = _HandleBookmark(ADocument, lBookmarks[index], AParentBlockIDs, AParentPath);
                        }
                    }
                }
            }

            if (lResult == LanvovoAlverelReturnCode.nbrcOK)
            {
                // Non-greedy, so "<A> and <B>" gives two tags rather than one. Both brackets are
                // escaped with a backslash.
                Regex lRegularExpression = new Regex(@"\" + _QTagSymbol(LanvovoQTagSymbolPosition.qtspBegin) + "(.*?)" + @"\" + _QTagSymbol(LanvovoQTagSymbolPosition.qtspEnd));
                DocumentRange[] lDocumentRanges = ADocument.FindAll(lRegularExpression, ARange);

                int index = 0;
                while ((index < lDocumentRanges.Length) && (lResult == LanvovoAlverelReturnCode.nbrcOK))
                {
                    DocumentRange lDocumentRange = lDocumentRanges[index];
                    string lDocumentRangeContent = ADocument.GetText(lDocumentRange);

                    // Tags holding only whitespace are skipped.
                    if (lDocumentRangeContent.Trim() != "")
                    {
                        LanvovoBlockType lBlockType = _GetBlockType(lDocumentRangeContent);
                        switch (lBlockType)
                        {
                            case LanvovoBlockType.btNone:
                                lResult = _HandleNonRepeatTag(ADocument, lDocumentRangeContent, AParentBlockIDs, AParentPath, lDocumentRange);
                                index++;
                                break;
                            case LanvovoBlockType.btCondition:
                                // An opening tag with no matching closing tag is skipped as a
                                // single range, and its text stays in the document.
                                int lConditionEndIndex = _GetClosingTagIndex(ADocument, lDocumentRanges, lDocumentRangeContent, index);
                                if (lConditionEndIndex != -1)
                                {
                                    // The block runs from the start of the opening tag to the end
                                    // of the closing tag. The index then jumps past the closing
                                    // tag, so the tags inside were already handled by the
                                    // recursive call.
                                    DocumentRange lConditionDocumentRange = ADocument.CreateRange(lDocumentRange.Start, lDocumentRanges[lConditionEndIndex].End.ToInt() - lDocumentRange.Start.ToInt());
                                    lResult = _HandleConditionTag(ADocument, lDocumentRangeContent, AParentBlockIDs, AParentPath, lConditionDocumentRange);
                                    index = lConditionEndIndex + 1;
                                }
                                else
                                {
                                    index++;
                                }
                                break;
                            case LanvovoBlockType.btRepeat:
                                int lRepeatEndIndex = _GetClosingTagIndex(ADocument, lDocumentRanges, lDocumentRangeContent, index);
                                if (lRepeatEndIndex != -1)
                                {
                                    DocumentRange lRepeatDocumentRange = ADocument.CreateRange(lDocumentRange.Start, lDocumentRanges[lRepeatEndIndex].End.ToInt() - lDocumentRange.Start.ToInt());
                                    lResult = _HandleRepeatTag(ADocument, lDocumentRangeContent, AParentBlockIDs, AParentPath, lRepeatDocumentRange);
                                    index = lRepeatEndIndex + 1;
                                }
                                else
                                {
                                    index++;
                                }
                                break;
                        }
                    }
                    else
                    {
                        index++;
                    }
                }
            }

            if (lResult == LanvovoAlverelReturnCode.nbrcOK)
            {
                // Read again because copying and deleting changed which bookmarks are in the
                // range.
                ReadOnlyBookmarkCollection lBookmarks2 = ADocument.Bookmarks.Get(ARange);
                for (int index = 0; ((index < lBookmarks2.Count) && (lResult == LanvovoAlverelReturnCode.nbrcOK)); index++)
                {
                    if (_CanHandleBookmark(lBookmarks2[index]))
                    {
                        if (!_IsLabelledBookmark(ADocument, lBookmarks2[index]))
                        {
                            if (!FHandledBookmarkNameList.Contains(lBookmarks2[index].Name))
                            {
                                FHandledBookmarkNameList.Add(lBookmarks2[index].Name);
                                lResult = _HandleBookmark(ADocument, lBookmarks2[index], AParentBlockIDs, AParentPath);
                            }
                        }
                    }
                }
            }
            return lResult;
        }

          /// <summary>
          /// Calls a stored procedure with the request id, error code, message and output bytes.
          /// Any exception is caught and turned into nbrcError. The connection is closed in finally
          /// whether or not the call succeeds.
          /// </summary>
          public LanvovoAlverelReturnCode _WriteDocumentGenerationOutput(int ARequestId,int AErrorCode,String AErrorMessage,MemoryStream AOutputStream)
        {
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;
            byte[] lOutputStreamAsByteArray = AOutputStream.ToArray();
            System.Data.SqlClient.SqlConnection lConnection = null;
            try
            {
              lConnection = new System.Data.SqlClient.SqlConnection(FConnectionString);
              lConnection.Open();
              SqlCommand lCommandInsertDocumentGenerationOutput = new SqlCommand("dbo.LQNB_WDGO", lConnection);
              lCommandInsertDocumentGenerationOutput.CommandType = System.Data.CommandType.StoredProcedure;
              SqlParameter lIIDParameter = new SqlParameter("@IID", System.Data.SqlDbType.BigInt);
              SqlParameter lERRCODParameter = new SqlParameter("@ERRCOD", System.Data.SqlDbType.Int);
              // The size is the message length plus one, so an empty message still gets a size of
              // 1.
              SqlParameter lERRMSGParameter = new SqlParameter("@ERRMSG", System.Data.SqlDbType.NVarChar, AErrorMessage.Length + 1);
              SqlParameter lFILEParameter;
              // With no output bytes, the file parameter gets size 100 and DBNull as its value.
              if (lOutputStreamAsByteArray.Length > 0)
              {
                lFILEParameter = new SqlParameter("@FIL", System.Data.SqlDbType.VarBinary, lOutputStreamAsByteArray.Length);
              }
              else
              {
                lFILEParameter = new SqlParameter("@FIL", System.Data.SqlDbType.VarBinary, 100);
              }
              lCommandInsertDocumentGenerationOutput.Parameters.Add(lIIDParameter);
              lCommandInsertDocumentGenerationOutput.Parameters.Add(lERRCODParameter);
              lCommandInsertDocumentGenerationOutput.Parameters.Add(lERRMSGParameter);
              lCommandInsertDocumentGenerationOutput.Parameters.Add(lFILEParameter);
              lIIDParameter.Value = ARequestId;
              lERRCODParameter.Value = AErrorCode;
              lERRMSGParameter.Value = AErrorMessage;
              if (AOutputStream.Length > 0)
              {
                lFILEParameter.Value = lOutputStreamAsByteArray;
              }
              else
              {
                lFILEParameter.Value = DBNull.Value;
              }
              lCommandInsertDocumentGenerationOutput.ExecuteNonQuery();
            }
            catch (Exception)
            {
              lResult = LanvovoAlverelReturnCode.nbrcError;
            }
            finally
            {
              if (lConnection != null)
              {
                lConnection.Close();
              }
            }
            return lResult;
          }

        /// <summary>
        /// Reads the request data, loads the template, fills the body, then all headers and
        /// footers, updates the fields and saves in the output type. Whatever happens, the outcome,
        /// the joined error messages and the bytes are written back for the request; the result of
        /// that write is returned when the generation succeeded.
        /// </summary>
        public LanvovoAlverelReturnCode Generate(int ARequestID, string AConnectionString)
        {
            // Kept for the output write in finally, which runs even when reading fails.
            this.FConnectionString = AConnectionString;
            MemoryStream lOutputStream = new MemoryStream();
            LanvovoAlverelReturnCode lResult = LanvovoAlverelReturnCode.nbrcOK;

            try
            {
                // Fills both datasets; every later step runs only if the step before returned OK.
                lResult = FTemplateDataReader.Read(ARequestID, AConnectionString, FTemplateData, FIRDetails);
                if (lResult == LanvovoAlverelReturnCode.nbrcOK)
                {
                    FOutputDocument = FDocumentServer.Document;
                    // The output type must be known before loading, because it also chooses the
                    // tag brackets.
                    FOutputType = (LanvovoDocumentTemplateOutputType)FTemplateData.Tables[0].Rows[0]["OTYP"];
                    lResult = FTemplateDocumentLoader.Load(FDocumentServer, FOutputDocument, FTemplateData, FOutputType);
                    if (lResult == LanvovoAlverelReturnCode.nbrcOK)
                    {
                        lResult = _GenerateSection(FOutputDocument, FIRDetails);
                        if (lResult == LanvovoAlverelReturnCode.nbrcOK)
                        {
                            // Every header and footer type of every section is filled after the
                            // body. They share FHandledBookmarkNameList with it, so a bookmark
                            // name already filled in the body is skipped here.
                            foreach (Section lSection in FOutputDocument.Sections)
                            {
                                foreach (HeaderFooterType lHeaderFooterType in Enum.GetValues(typeof(HeaderFooterType)))
                                {
                                    if (lSection.HasHeader(lHeaderFooterType))
                                    {
                                        // Each BeginUpdate is paired with its End call even when
                                        // filling fails, before the loops are left.
                                        SubDocument lHeaderSubDocument = lSection.BeginUpdateHeader(lHeaderFooterType);
                                        lResult = _GenerateSection(lHeaderSubDocument, FIRDetails);
                                        lSection.EndUpdateHeader(lHeaderSubDocument);
                                    }

                                    if ((lResult == LanvovoAlverelReturnCode.nbrcOK) && (lSection.HasFooter(lHeaderFooterType)))
                                    {
                                        SubDocument lHeaderSubDocument = lSection.BeginUpdateFooter(lHeaderFooterType);
                                        lResult = _GenerateSection(lHeaderSubDocument, FIRDetails);
                                        lSection.EndUpdateFooter(lHeaderSubDocument);
                                    }
                                    if (lResult != LanvovoAlverelReturnCode.nbrcOK)
                                        break;
                                }
                                if (lResult != LanvovoAlverelReturnCode.nbrcOK)
                                    break;
                            }
                            if (lResult == LanvovoAlverelReturnCode.nbrcOK)
                            {
                                // Runs only after all sections were filled, so fields added by the
                                // replaced content are updated too.
                                FOutputDocument.Fields.Update();
                            }
                        }
                        if (lResult == LanvovoAlverelReturnCode.nbrcOK)
                        {
                            switch (FOutputType)
                            {
                                case LanvovoDocumentTemplateOutputType.dtotMicrosoftWord:
                                    FDocumentServer.SaveDocument(lOutputStream, DocumentFormat.Doc);
                                    break;
                                case LanvovoDocumentTemplateOutputType.dtotMicrosoftWordX:
                                    FDocumentServer.SaveDocument(lOutputStream, DocumentFormat.OpenXml);
                                    break;
                                case LanvovoDocumentTemplateOutputType.dtotPlainText:
                                    FDocumentServer.SaveDocument(lOutputStream, DocumentFormat.PlainText);
                                    break;
                                case LanvovoDocumentTemplateOutputType.dtotXML:
                                    // XML is saved as plain text and then converted from
                                    // Encoding.Default to UTF-8 before it is written out.
                                    MemoryStream lTempOutputStream = new MemoryStream();
                                    FDocumentServer.SaveDocument(lTempOutputStream, DocumentFormat.PlainText);
                                    byte[] lOutputBytes = System.Text.Encoding.Convert(
                                        System.Text.Encoding.Default,
                                        System.Text.Encoding.UTF8,
                                        lTempOutputStream.ToArray());
                                    lOutputStream.Write(lOutputBytes, 0, lOutputBytes.Length);
                                    break;
                                case LanvovoDocumentTemplateOutputType.dtotRitchText:
                                    FDocumentServer.SaveDocument(lOutputStream, DocumentFormat.Rtf);
                                    break;
                                case LanvovoDocumentTemplateOutputType.dtotPDF:
                                    // Keeps images as they are rather than converting them to JPEG
                                    // or rasterizing them, and sets the PDF metadata.
                                    DevExpress.XtraPrinting.PdfExportOptions options = new DevExpress.XtraPrinting.PdfExportOptions();
                                    options.ConvertImagesToJpeg = false;
                                    options.RasterizeImages = false;
                                    options.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Highest;
                                    options.DocumentOptions.Application = "Sysavik®";
                                    options.DocumentOptions.Author = "ZendeDor";
                                    options.DocumentOptions.Producer = "Sysavik®";
                                    FDocumentServer.ExportToPdf(lOutputStream, options);
                                    break;
                                // Any other output type is exported as a PDF with default options.
                                default:
                                    FDocumentServer.ExportToPdf(lOutputStream);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text, with its stack trace, becomes part of the message
                // written for the request.
                lResult = LanvovoAlverelReturnCode.nbrcError;
                FErrorMessages.Add(ex.ToString());
            }
            finally
            {
                // Runs even after an exception, so the request always gets an outcome row; its
                // result is returned only when the generation succeeded.
                LanvovoAlverelReturnCode lWriteResult = _WriteDocumentGenerationOutput(ARequestID, (int)lResult, String.Join("\n", FErrorMessages.ToArray()), lOutputStream);
                if (lResult == LanvovoAlverelReturnCode.nbrcOK)
                {
                    lResult = lWriteResult;
                }
                // The server is disposed on every path, success or failure.
                FDocumentServer.Dispose();
            }
            return lResult;
        }
    }
}
