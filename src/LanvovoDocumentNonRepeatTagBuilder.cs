using System.IO;
using System.Collections.Generic;
using DevExpress.XtraRichEdit.API.Native;


namespace DocumentGeneration
{
    /// <summary>
    /// Class to handle tags that are not flagged as repeate - e.g. single values, images etc.
    /// </summary>
    class LanvovoDocumentNonRepeatTagBuilder
    {
        private LanvovoDocumentIRDataHandler FIRDataHandler;
        
        private LanvovoDocumentContentHandler FContentHander;
        private LanvovoDocumentLog FDocumentLog;
        
        public LanvovoDocumentNonRepeatTagBuilder(LanvovoDocumentIRDataHandler AIRDataHandler, LanvovoDocumentContentHandler AContentHander, LanvovoDocumentLog ADocumentLog)
        {
            FIRDataHandler = AIRDataHandler;
            FContentHander = AContentHander;
            FDocumentLog = ADocumentLog;
        }
        
        /// <summary>
        /// Method to look for a data value based on the tag and match it to the DataReport and row.  If it is insignificant then just delete the content, otherwise replace it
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
            
            System.Data.DataTable dataTable = FIRDataHandler.GetDataTable(ATagName, AParentBlockIDs, AParentPath );
            if (dataTable.Rows.Count > 0)
            {
                System.Data.DataRow dataRow = dataTable.Rows[0];
            
                // The type is taken from the first row only, and the other rows are used only for
                // link values.
                if(FIRDataHandler.IsLinkType(dataRow))
                {
                    string text = "";
                    // Link values from all rows are joined with a comma and space, e.g. "A", "B"
                    // give "A, B".
                    foreach (System.Data.DataRow linkRow in dataTable.Rows)
                    {
                        if (text != "")
                        {
                            text += ", ";
                        }
                        text += linkRow["VTXT"].ToString();
                    }
                    FContentHander.ReplaceContent(ASubDocument, ATagName, text, SearchOptions.None, ARange);
                }
                else if (FIRDataHandler.IsBlobType(dataRow))
                {
                    // The start position is saved before the tag range is deleted so the picture
                    // goes where the tag was.
                    DocumentPosition documentPosition = ARange.Start;

                    FContentHander.DeleteRange(ASubDocument, ARange);

                    // VFIL must hold a byte array, otherwise the cast throws.
                    MemoryStream stream = new MemoryStream((byte[])dataRow["VFIL"]);
                        
                    Shape shape = ASubDocument.Shapes.InsertPicture(documentPosition, DocumentImageSource.FromStream(stream));
                    shape.TextWrapping = TextWrappingType.InLineWithText;
                }
                else if (FIRDataHandler.IsRichTextType(dataRow))
                {
                    // Each tag occurrence is first blanked, then the RTF is inserted at its start,
                    // so the rich text replaces the tag in place.
                    foreach (DocumentRange tagRange in FContentHander.FindTags(ASubDocument, ARange, ATagName))
                    {
                        FContentHander.ReplaceContent(ASubDocument, ATagName, string.Empty, SearchOptions.None, tagRange);
                        FContentHander.InsertRtfText(ASubDocument, tagRange.Start, dataRow["VTXT"].ToString());
                    }
                }
                else if (FIRDataHandler.IsTextType(dataRow))
                {
                    FContentHander.ReplaceContent(ASubDocument, ATagName, dataRow["VTXT"].ToString(), SearchOptions.None, ARange);
                }
                else
                {
                    // Rows of an unrecognised type, like no rows at all, leave the tag replaced by
                    // an empty string.
                    FContentHander.ReplaceContent(ASubDocument, ATagName, string.Empty, SearchOptions.None, ARange);
                }
            }
            else
            {
                FContentHander.ReplaceContent(ASubDocument, ATagName, string.Empty, SearchOptions.None, ARange);
            }
            return result;
        }
    }
}
