/*
 * Fills the bookmarks found in a document range from IR data tables. Handle collects the bookmarks
 * through the content handler and sends each one down one of two paths. A labelled bookmark
 * repeats its enclosing table cell once per data row and passes each filled cell back to the range
 * handler with a longer parent chain. Any other bookmark is replaced by text, gets a new picture
 * or is deleted. Each data lookup is keyed by the bookmark name plus the parent block IDs and path
 * built on the way down.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

using DevExpress.XtraRichEdit.API.Native;

namespace DocumentGeneration
{
    class LanvovoDocumentBookmarkBuilder
    {
        private LanvovoDocumentRangeBuilder FRangeHandler;
        private LanvovoDocumentContentHandler FContentHandler;
        private LanvovoDocumentIRDataHandler FIRDataHandler;

        private LanvovoDocumentLog FDocumentLog;
        public LanvovoDocumentBookmarkBuilder(LanvovoDocumentIRDataHandler AIRDataHandler, LanvovoDocumentRangeBuilder ARangeHandler,
                                          LanvovoDocumentContentHandler AContentHandler, LanvovoDocumentLog ADocumentLog)
        {
            FIRDataHandler = AIRDataHandler;
            FRangeHandler = ARangeHandler;
            FContentHandler = AContentHandler;
            FDocumentLog = ADocumentLog;
        }

        /// <summary>
        /// Stops at the first bookmark whose handling returns a code other than nbrcOK and returns
        /// that code; if collecting fails, no bookmark is touched.
        /// </summary>
        public LanvovoAlverelReturnCode Handle(SubDocument ASubDocument, DocumentRange ARange, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode vRC = LanvovoAlverelReturnCode.nbrcOK;
            vRC = FContentHandler.CollectBookmarks(ASubDocument, ARange);
            if (vRC != LanvovoAlverelReturnCode.nbrcOK)
            {
                return vRC;
            }
            // A copy, since the nested calls of a labelled bookmark clear and refill the list.
            Bookmark[] vBookmarks = FContentHandler.Bookmarks.ToArray();
            for (int i = 0; i < vBookmarks.Length && vRC == LanvovoAlverelReturnCode.nbrcOK; i++)
            {
                if (FContentHandler.IsLabelledBookmark(ASubDocument, vBookmarks[i]))
                {
                    vRC = HandleLabelledBookmark(ASubDocument, ARange, AParentBlockIDs, AParentPath, vBookmarks[i]);
                }
                else
                {
                    vRC = HandleNonLabelledBookmark(ASubDocument, vBookmarks[i], AParentBlockIDs, AParentPath);
                }
            }
            return vRC;
        }
        

        /// <summary>
        /// Acts only when the bookmark starts inside a table cell; otherwise it returns nbrcOK and
        /// changes nothing. That cell is the template: its content is copied into one cell per data
        /// row, and the template row is removed afterwards.
        /// </summary>
        public LanvovoAlverelReturnCode HandleLabelledBookmark(SubDocument ASubDocument, DocumentRange ARange, LanvovoBlockId[] AParentBlockIDs, string AParentPath, Bookmark ABookmark)
        {
            LanvovoAlverelReturnCode vRC = LanvovoAlverelReturnCode.nbrcOK;

            TableCell vContentCell = ASubDocument.Tables.GetTableCell(ABookmark.Range.Start);
            if (vContentCell != null)
            {
                Table vNewTable = vContentCell.Table;
                string vBookmarkNameToUse = FContentHandler.GetBookmarkNameToUse(ABookmark.Name);

                DataTable vIRData = FIRDataHandler.GetDataTable(vBookmarkNameToUse, AParentBlockIDs, AParentPath);

                // An extra row is appended before any cell is filled; with zero data rows this
                // appended row stays while the template row is removed below.
                vNewTable.Rows.Append();
                // Starts at -1 and is passed by ref, so the content handler can carry the search
                // position from one data row to the next.
                int vLastSearchLocation = -1;
                for (int j = 0; j < vIRData.Rows.Count && vRC == LanvovoAlverelReturnCode.nbrcOK; j++)
                {
                    DataRow vIRDataRow = vIRData.Rows[j];

                    TableCell vCell = FContentHandler.GetNextCellToUse(vNewTable, ref vLastSearchLocation);
                    FContentHandler.CopyContent(ASubDocument, vCell.ContentRange.Start, vContentCell.ContentRange, ABookmark.Name);

                    // The ID column is unboxed as long, so it must hold a bigint value; any other
                    // column type throws InvalidCastException.
                    LanvovoBlockId vBlockID = new LanvovoBlockId((long)vIRData.Rows[j]["ID"], vIRData.Rows[j]["IRPTH"].ToString());
                    // A new array for each row, so sibling rows do not share or extend each other's
                    // parent chain.
                    LanvovoBlockId[] vParentBlockIDs = AParentBlockIDs.Append(vBlockID).ToArray();

                    // The child path puts the row's ID in front of its PPTH value: ID 42 with PPTH
                    // "7;3" gives "42;7;3".
                    var vParentPath = vIRData.Rows[j]["ID"].ToString() + ";" + vIRData.Rows[j]["PPTH"].ToString();
                    vRC = FRangeHandler.Handle(ASubDocument, vCell.ContentRange, vParentBlockIDs, vParentPath);
                }
                // The template row is removed only after the loop, because every data row copies
                // its content from vContentCell.
                vNewTable.Rows.RemoveAt(vContentCell.Row.Index);

                FContentHandler.ReplaceBookmark(ASubDocument, vBookmarkNameToUse, string.Empty, SearchOptions.None, vNewTable.Range);
            }
            return vRC;
        }


        /// <summary>
        /// Only the first data row is used. A text row replaces the bookmark range with VTXT, a
        /// blob row replaces the first shape anchored in the range when that shape is a picture,
        /// and no rows at all deletes the range. A blob row without such a picture, or a row of
        /// neither type, leaves the bookmark as it is. Every path returns nbrcOK.
        /// </summary>
        private LanvovoAlverelReturnCode HandleNonLabelledBookmark(SubDocument ADocument, Bookmark ABookmark, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode vResult = LanvovoAlverelReturnCode.nbrcOK;
            DataTable vIRData = FIRDataHandler.GetDataTable(FContentHandler.GetBookmarkNameToUse(ABookmark.Name), AParentBlockIDs, AParentPath);
            if (vIRData.Rows.Count > 0)
            {
                DataRow vIRDataRow = vIRData.Rows[0];
                if (FIRDataHandler.IsBlobType(vIRDataRow))
                {
                    MemoryStream vStream = new MemoryStream((byte[])vIRDataRow["VFIL"]);
                    ReadOnlyShapeCollection vAnchoredPictures = ADocument.Shapes.Get(ABookmark.Range);
                    if (vAnchoredPictures.Count > 0 && vAnchoredPictures[0].Type == ShapeType.Picture)
                    {
                        // The placeholder's height is read before the picture is replaced, so the
                        // new image is resized to that height with its aspect ratio kept.
                        float vImageheight = vAnchoredPictures[0].Height;

                        DocumentImageSource vImageSource = DocumentImageSource.FromStream(vStream);
                        if (vImageSource != null && vAnchoredPictures[0].PictureFormat != null)
                        {
                            vAnchoredPictures[0].PictureFormat.SetPicture(vImageSource);
                            vAnchoredPictures[0].LockAspectRatio = false;
                            vAnchoredPictures[0].LockAspectRatio = true;

                            FContentHandler.RecalculateSizeWithLockAspectRatio(vAnchoredPictures[0], (int)vImageheight);

                            return vResult;
                        }
                    }
                }
                else if (FIRDataHandler.IsTextType(vIRDataRow))
                {
                    FContentHandler.ReplaceRange(ADocument, ABookmark.Range, vIRDataRow["VTXT"].ToString());
                    return vResult;
                }
            }
            else
            {
                FContentHandler.DeleteRange(ADocument, ABookmark.Range);
            }
            return vResult;
        }
    }
}
