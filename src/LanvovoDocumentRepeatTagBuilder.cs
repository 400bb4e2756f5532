using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mime;
using DevExpress.XtraRichEdit.API.Native;

namespace DocumentGeneration
{
    /// <summary>
    /// Class to handle tags that are flagged as repeate - e.g. lists, tables etc.
    /// </summary>
    class LanvovoDocumentRepeatTagBuilder
    {
        private LanvovoDocumentIRDataHandler FIRDataHandler;
        
        private LanvovoDocumentContentHandler FContentHander;
        
        private LanvovoDocumentRangeBuilder FRangeHandler;

        private Document FOutputDocument;

        private LanvovoDocumentLog FDocumentLog;
        
        public LanvovoDocumentRepeatTagBuilder(LanvovoDocumentIRDataHandler AIRDataHandler, LanvovoDocumentContentHandler AContentHander, LanvovoDocumentRangeBuilder ARangeHandler, Document AOutputDocument, LanvovoDocumentLog ADocumentLog)
        {
            FIRDataHandler = AIRDataHandler;
            FContentHander = AContentHander;
            FRangeHandler = ARangeHandler;
            FOutputDocument = AOutputDocument;
            FDocumentLog = ADocumentLog;
        }


        private LanvovoAlverelReturnCode _HandleRepeatCell(SubDocument ADocument, TableCell ACellToRepeat, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            return _HandleRepeatParagraph(ADocument, ATemplateTag, AParentBlockIDs, AParentPath, ARange, ADataTable);

        }
        
        private LanvovoAlverelReturnCode _HandleRepeatRow(SubDocument ADocument, TableRow ARowToRepeat, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable) 
        {
            LanvovoAlverelReturnCode result = LanvovoAlverelReturnCode.nbrcOK;
            
            int existingRowIndex = ARowToRepeat.Index;
            Table table = ARowToRepeat.Table;
            
            LanvovoBlockConditionType blockConditionType = FIRDataHandler.GetBlockConditionType(ATemplateTag);

            bool repeatRowByContentCopy = _IsRepeatRowByContentCopy(ARowToRepeat);
            DocumentRange templateRange;

            if (ADataTable.Rows.Count > 0)
            {
                // we only need to repeat the tag as dob as we are aony checking for existing row
                if (new[] { LanvovoBlockConditionType.bctNone, LanvovoBlockConditionType.bctExists }.Contains(blockConditionType) && existingRowIndex >= 0)
                {

                    // Rows are counted from the end of the table because each inserted row shifts
                    // indexes; e.g. 5 rows with the template at index 2 gives an offset of 3, so
                    // the insert point stays just before the template's tail.
                    int existingRowOffset = table.Rows.Count - existingRowIndex;
                    for (int i = 0; (i < ADataTable.Rows.Count) && (result == LanvovoAlverelReturnCode.nbrcOK); i++)
                    {
                        // Rows with a merged cell are copied as whole content at the end of the
                        // table rather than built with InsertAfter, so the cell structure is kept.
                        if (repeatRowByContentCopy)
                        {
                            templateRange = ADocument.InsertDocumentContent(table.Range.End, ARowToRepeat.Range);
                            // The repeat tag is stripped from each copy so the range handler does
                            // not treat the copy as a new repeat block.
                            ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                        }
                        else
                        {
                            // Recomputed on every pass so each new copy is placed after the
                            // previous copies and the output keeps data order.
                            int insertIndex = table.Rows.Count - existingRowOffset;
                            TableRow newRow = table.Rows.InsertAfter(insertIndex);

                            CloneRowAndSync(ADocument, ARowToRepeat, newRow);

                            // We need to clone the contents of every cell in the row we are looking to repeat.
                            for (int cellIndex = 0; cellIndex < ARowToRepeat.Cells.Count; cellIndex++)
                            {
                                templateRange = FContentHander.CopyContent(ADocument, (newRow.Cells[cellIndex]).ContentRange.Start, ARowToRepeat.Cells[cellIndex].ContentRange, "");
                                ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                            }
                            templateRange = newRow.Range;
                        }

                        // Every data row must carry an ID column of type long and an IRPTH column,
                        // or the cast and lookup throw.
                        LanvovoBlockId blockID = new LanvovoBlockId((long)ADataTable.Rows[i]["ID"], ADataTable.Rows[i]["IRPTH"].ToString());
                        LanvovoBlockId[] blockIDs = AParentBlockIDs.Append(blockID).ToArray();

                        // The child path is the row ID, a semicolon, then PPTH; e.g. ID 42 and
                        // PPTH "7;3" give "42;7;3".
                        string pathString = ADataTable.Rows[i]["ID"].ToString() + ";" + ADataTable.Rows[i]["PPTH"].ToString();
                        // The loop stops at the first non-OK result, and that result is returned
                        // after the template row is removed.
                        result = FRangeHandler.Handle(ADocument, templateRange, blockIDs, pathString);
                    }
                }
            }
            else
            {
                // if we are checking that a data item does not exist and we find none, we can just add a new template section
                if (blockConditionType == LanvovoBlockConditionType.bctNotExists)
                {
                    if (repeatRowByContentCopy)
                    {
                        templateRange = ADocument.InsertDocumentContent(table.Range.End, ARowToRepeat.Range);
                        ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                    }
                    else
                    {
                        TableRow newRow = table.Rows.InsertAfter(existingRowIndex);
                        
                        CloneRowAndSync(ADocument, ARowToRepeat, newRow);
                        // We need to clone the contents of every cell in the row we are looking to repeat.
                        for (int cellIndex = 0; cellIndex < ARowToRepeat.Cells.Count; cellIndex++)
                        {
                            templateRange = FContentHander.CopyContent(ADocument, (newRow.Cells[cellIndex]).ContentRange.Start, ARowToRepeat.Cells[cellIndex].ContentRange, "");
                            ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                        }
                        templateRange = newRow.Range;
                    }


                    result = FRangeHandler.Handle(ADocument, templateRange, AParentBlockIDs, AParentPath);
                }
            }

            // The original row with the tag must be deleted
            table.Rows.RemoveAt(ARowToRepeat.Index);
            return result;
        }
        
        /// <summary>
        /// One merged row is enough to switch the whole group to content copy, so all rows of a
        /// repeat use the same method.
        /// </summary>
        private bool _IsRepeatRowsByContentCopy(List<TableRow> ARowsToRepeat)
        {
            // check if we are repeating any rows that have merged cells
            foreach (TableRow row in ARowsToRepeat)
            {
                if (_IsRepeatRowByContentCopy(row))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// A column span above one marks a merged cell, which sends the row down the content copy
        /// path.
        /// </summary>
        private bool _IsRepeatRowByContentCopy(TableRow ARowToRepeat)
        {
            // check if we are repeating any rows that have merged cells
            foreach(TableCell cell in ARowToRepeat.Cells)
            {
                if (cell.ColumnSpan > 1)
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Copy row properties and synchronize the paragraph alignment
        /// </summary>
        /// <param name="document">SubDocument}</param>
        /// <param name="source">The source row</param>
        /// <param name="target">The target row</param>
        public void CloneRowAndSync(SubDocument document, TableRow source, TableRow target)
        {
            if (source.Cells.Count != target.Cells.Count)
                return;

            // 1. row level
            target.Height = source.Height;
            target.HeightType = source.HeightType;

            // 2. cell level
            for (int i = 0; i < source.Cells.Count; i++)
            {
                var sourceCell = source.Cells[i];
                var targetCell = target.Cells[i];

                // width & layout
                targetCell.PreferredWidthType = sourceCell.PreferredWidthType;
                targetCell.PreferredWidth = sourceCell.PreferredWidth;

                // pass DocumentRange to BeginUpdateParagraphs
                var sourcePara = document.BeginUpdateParagraphs(sourceCell.Range);
                var targetPara = document.BeginUpdateParagraphs(targetCell.Range);

                targetPara.Alignment = sourcePara.Alignment;
                document.EndUpdateParagraphs(sourcePara);
                document.EndUpdateParagraphs(targetPara); // 关闭 target 的批量更新

                // vertical alignment
                targetCell.VerticalAlignment = sourceCell.VerticalAlignment;

                // shading
                targetCell.BackgroundColor = sourceCell.BackgroundColor;

                // borders
                targetCell.Borders.Bottom.LineStyle = sourceCell.Borders.Bottom.LineStyle;
                targetCell.Borders.Top.LineStyle = sourceCell.Borders.Top.LineStyle;
                targetCell.Borders.Left.LineStyle = sourceCell.Borders.Left.LineStyle;
                targetCell.Borders.Right.LineStyle = sourceCell.Borders.Right.LineStyle;
            }
        }



        
        /// <summary>
        /// Repeats a group of consecutive rows as one block per data row; the block handed to the
        /// range handler spans from the first new row's start to the last new row's end.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatRows(SubDocument ADocument, List<TableRow> ARowsToRepeat, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            LanvovoAlverelReturnCode result = LanvovoAlverelReturnCode.nbrcOK;
            Table table = ARowsToRepeat[0].Table;
            
            // Measured from the last template row so the insert point can be found again after
            // earlier blocks grow the table.
            int rowOffsetFromEnd = (table.Rows.Count - ARowsToRepeat[ARowsToRepeat.Count - 1].Index);

            int existingRowIndex = ARowsToRepeat[ARowsToRepeat.Count - 1].Index;
            TableRow previousRow = null;
            bool repeatRowsByContentCopy = _IsRepeatRowsByContentCopy(ARowsToRepeat);
            
            LanvovoBlockConditionType blockConditionType = FIRDataHandler.GetBlockConditionType(ATemplateTag);
            DocumentRange templateRange;
            
            if (ADataTable.Rows.Count > 0)
            {
                // we only need to repeat the tag as dob as we are aony checking for existing row
                if (new[] { LanvovoBlockConditionType.bctNone, LanvovoBlockConditionType.bctExists }.Contains(blockConditionType) && existingRowIndex > 0)
                {
                    for (int i = 0; (i < ADataTable.Rows.Count) && (result == LanvovoAlverelReturnCode.nbrcOK); i++)
                    {
                        int startPosition = 0;
                        int endPosition = 0;
                        previousRow = null;
                        
                        existingRowIndex = table.Rows.Count - rowOffsetFromEnd;
                        for (int j = 0; j < ARowsToRepeat.Count; j++)
                        {
                            
                            TableRow rowToRepeat = ARowsToRepeat[j];
                            if (repeatRowsByContentCopy)
                            {
                                templateRange = ADocument.InsertDocumentContent(table.Range.End, rowToRepeat.Range);
                                ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                            }
                            else
                            {
                                // After the first row of a block, each further row goes after the
                                // row just inserted so the group keeps its order.
                                if (previousRow != null)
                                {
                                    existingRowIndex = previousRow.Index;
                                }
                            
                                // Insert a new row after the existing row and copy properties
                                TableRow newRow = table.Rows.InsertAfter(existingRowIndex);
                                CloneRowAndSync(ADocument, rowToRepeat, newRow);

                                // We need to clone the contents of every cell in the row we are looking to repeat.
                                for (int cellIndex = 0; cellIndex < rowToRepeat.Cells.Count; cellIndex++)
                                {
                                    templateRange = FContentHander.CopyContent(ADocument, (newRow.Cells[cellIndex]).ContentRange.Start, rowToRepeat.Cells[cellIndex].ContentRange, "");
                                    ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                                }
                                templateRange = newRow.Range;
                                previousRow = newRow;
                            }

                            // Only the first and last row positions are kept; everything in
                            // between is assumed to lie contiguously between them.
                            if (j == 0)
                            {
                                startPosition = templateRange.Start.ToInt();
                            }
                            if (j == ARowsToRepeat.Count - 1)
                            {
                                endPosition = templateRange.End.ToInt();
                            }
                        }

                        DocumentRange allNewContentRange = ADocument.CreateRange(startPosition, endPosition - startPosition);
                        
                        LanvovoBlockId blockID = new LanvovoBlockId((long)ADataTable.Rows[i]["ID"], ADataTable.Rows[i]["IRPTH"].ToString());
                        LanvovoBlockId[] blockIDs = AParentBlockIDs.Append(blockID).ToArray();

                        
                        string pathString = ADataTable.Rows[i]["ID"].ToString() + ";" + ADataTable.Rows[i]["PPTH"].ToString();
                        result = FRangeHandler.Handle(ADocument, allNewContentRange, blockIDs, pathString);
                    }
                }
            }
            else
            {
                
                int startPosition = 0;
                int endPosition = 0;
                
                // if we are checking that a data item does not exist and we find none, we can just add a new template section
                if (blockConditionType == LanvovoBlockConditionType.bctNotExists)
                {
                    for (int j = 0; j < ARowsToRepeat.Count; j++)
                    {
                        TableRow rowToRepeat = ARowsToRepeat[j];

                        // We need to clone the contents of every cell in the row we are looking to repeat instead of the whole row
                        if (repeatRowsByContentCopy)
                        {
                            templateRange = ADocument.InsertDocumentContent(table.Range.End, rowToRepeat.Range);
                            ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                            // The else means a one row group never sets the end position, which
                            // then stays zero.
                            if (j == 0)
                            {
                                startPosition = templateRange.Start.ToInt();
                            }
                            else if (j == ARowsToRepeat.Count - 1)
                            {
                                endPosition = templateRange.End.ToInt();
                            }
                        }
                        else
                        {
                            // Insert a new row after the existing row and copy properties
                            TableRow newRow = table.Rows.InsertAfter(existingRowIndex);
                            CloneRowAndSync(ADocument, rowToRepeat, newRow);

                            for (int cellIndex = 0; cellIndex < rowToRepeat.Cells.Count; cellIndex++)
                            {
                                templateRange = FContentHander.CopyContent(ADocument, (newRow.Cells[cellIndex]).ContentRange.Start, rowToRepeat.Cells[cellIndex].ContentRange, "");
                                ADocument.ReplaceAll(ATemplateTag, "", SearchOptions.None, templateRange);
                            }
                            existingRowIndex = newRow.Index;
                            
                            if (j == 0)
                            {
                                startPosition = newRow.Range.Start.ToInt();
                            }
                            else if (j == ARowsToRepeat.Count - 1)
                            {
                                endPosition = newRow.Range.End.ToInt();
                            }
                        }
                    }
                    DocumentRange allNewContentRange = ADocument.CreateRange(startPosition, endPosition - startPosition);
                    result = FRangeHandler.Handle(ADocument, allNewContentRange, AParentBlockIDs, AParentPath);
                }
            }

            
            // The original row with the tag must be deleted
            for (int j = ARowsToRepeat.Count - 1; j >= 0; j--)
            {
                table.Rows.RemoveAt(ARowsToRepeat[j].Index);
            }
            return result;
        }
        
        /// <summary>
        /// Copies the content between the opening and closing tag once per data row, placing each
        /// copy after the previous one, then deletes the original tagged section.
        /// </summary>
        private LanvovoAlverelReturnCode _HandleRepeatParagraph(SubDocument ADocument, string ATemplateTag, LanvovoBlockId[] AParentBlockIDs, string AParentPath, DocumentRange ARange, DataTable ADataTable)
        {
            LanvovoAlverelReturnCode result = LanvovoAlverelReturnCode.nbrcOK;
            DocumentRange templateRange = null;
            DocumentRange originalRange;
            
            int originalSectionStart = ARange.Start.ToInt();
            int originalSectionEnd =  ARange.End.ToInt();
            int originalSectionLength = ARange.Length;
            int tagContentStart;
            int tagContentLength;

            LanvovoBlockConditionType blockConditionType = FIRDataHandler.GetBlockConditionType(ATemplateTag);

            if (ADataTable.Rows.Count > 0)
            {
                if (new[] { LanvovoBlockConditionType.bctNone, LanvovoBlockConditionType.bctExists }.Contains(blockConditionType))
                {
                    DocumentPosition insertPosition = null;
                    for (int i = 0; (i < ADataTable.Rows.Count) && (result == LanvovoAlverelReturnCode.nbrcOK); i++)
                    {
                        
                        if (templateRange == null)
                        {
                            insertPosition = ARange.End;
                        }
                        else
                        {
                            insertPosition = templateRange.End;
                        }
                        // The caret is moved to the insert point only in the main document; a
                        // header or footer position is not one of its positions.
                        if (ADocument == FOutputDocument)
                        {
                            FOutputDocument.CaretPosition = insertPosition;
                        }

                        // The content starts just after the opening tag; e.g. start 100 with a 6
                        // character tag gives 106.
                        tagContentStart = originalSectionStart + ATemplateTag.Length;
                        // The length between the tags; e.g. end 200, content start 106 and tag
                        // length 6 give 88.
                        tagContentLength = originalSectionEnd - tagContentStart - ATemplateTag.Length;
                        originalRange = ADocument.CreateRange(tagContentStart, tagContentLength);

                        templateRange = FContentHander.CopyContent(ADocument, insertPosition, originalRange, "");

                        LanvovoBlockId blockID = new LanvovoBlockId((long)ADataTable.Rows[i]["ID"], ADataTable.Rows[i]["IRPTH"].ToString());
                        LanvovoBlockId[] blockIDs = AParentBlockIDs.Append(blockID).ToArray();

                        string pathString = ADataTable.Rows[i]["ID"].ToString() + ";" + ADataTable.Rows[i]["PPTH"].ToString();
                        result = FRangeHandler.Handle(ADocument, templateRange, blockIDs, pathString);
                    }
                }
            }
            else
            {
                // if we are checking that a data item does not exist and we find none, we can just add a new template section
                if (blockConditionType == LanvovoBlockConditionType.bctNotExists)
                {
                    tagContentStart = originalSectionStart + ATemplateTag.Length;
                    tagContentLength = originalSectionEnd - tagContentStart - ATemplateTag.Length;
                    originalRange = ADocument.CreateRange(tagContentStart, tagContentLength);

                    templateRange = FContentHander.CopyContent(ADocument, ARange.End, originalRange, "");
                    result = FRangeHandler.Handle(ADocument, templateRange, AParentBlockIDs, AParentPath);
                }
            }
                        
            // The original section is deleted by its saved start and length, so later copies
            // placed after it are not touched.
            originalRange = ADocument.CreateRange(originalSectionStart, originalSectionLength);
            FContentHander.DeleteRange(ADocument, originalRange);

            return result;
        }
        
        
        
        /// <summary>
        /// Method to look for a data Table based on the tag and attempt to increase the document size of the tag is flagged as a repeat and we can find the DocumentRange
        /// </summary>
        /// <param name="ASubDocument">Section of the current document to update.  This is important becasue it allows us to handle header and footers.</param>
        /// <param name="ARange">DocumentRange within the template document of the pre tag</param>
        /// <param name="AParentBlockIDs">List of parent blockids.  These are used to run the query to match the database to the data requirements.  We need the list to account for the nest repeated structures that can be included in the data definition</param>
        /// <param name="AParentPath">Parent path is used with the block ids in the query</param>
        /// <param name="ATagName">The tag we are replacing</param>
        /// <returns></returns>
        public LanvovoAlverelReturnCode Handle(SubDocument ASubDocument, DocumentRange ARange, LanvovoBlockId[] AParentBlockIDs, string AParentPath, string ATagName)
        {
            LanvovoAlverelReturnCode result = LanvovoAlverelReturnCode.nbrcOK;

            /*
             * if we are given a data table then there are two outcomes
             * - if the data table is empty then we don't repeat anything
             * - if the data table has data then we repeat the tag for each row and store the ranges
             * 
             * 
             * If we aren't given a data table then either the tag is a repeat one with no data, in which case we don't need to do anything 
             * or we are tying to handle header and footer stuff or a non-repeating one.
             * 
            */
            
           
            DataTable dataTable = FIRDataHandler.GetDataTable(ATagName, AParentBlockIDs, AParentPath );
            
            TableCell startCell = ASubDocument.Tables.GetTableCell(ARange.Start);
            TableCell endCell = ASubDocument.Tables.GetTableCell(ARange.End);

            if ((startCell != null) && (endCell != null))
            {
                if ((startCell == endCell))
                {
                    // A tag inside one cell of a table with several columns repeats only that
                    // cell's paragraphs; a one column table repeats the whole row.
                    if (startCell.Table.FirstRow.Cells.Count > 1)
                    {
                        result = _HandleRepeatCell(ASubDocument, startCell, ATagName, AParentBlockIDs, AParentPath, ARange, dataTable);
                    }
                    else
                    {
                        result = _HandleRepeatRow(ASubDocument, startCell.Row, ATagName, AParentBlockIDs, AParentPath, ARange, dataTable);
                    }
                }
                else if ((startCell.Row == endCell.Row))
                {
                    result = _HandleRepeatRow(ASubDocument, startCell.Row, ATagName, AParentBlockIDs, AParentPath, ARange, dataTable);
                }
                else
                {
                    List<TableRow> repeatRows = new List<TableRow>();
                    TableRow currentRow = startCell.Row;
                    repeatRows.Add(currentRow);
                    // Rows are collected from the start row to the end row; if the end row is
                    // never reached the walk stops at the table's last row.
                    while (currentRow != null && currentRow != endCell.Row)
                    {
                        currentRow = currentRow.Next;
                        if (currentRow != null)
                        {
                            repeatRows.Add(currentRow);
                        }
                    }

                    result = _HandleRepeatRows(ASubDocument, repeatRows, ATagName, AParentBlockIDs, AParentPath, ARange, dataTable);
                }
            }
            else
            {
                // Ranges not fully inside table cells are treated as paragraphs, including a range
                // with only one end in a table.
                return _HandleRepeatParagraph(ASubDocument, ATagName, AParentBlockIDs, AParentPath, ARange, dataTable);
            }

            return result;
        }
    }
}
