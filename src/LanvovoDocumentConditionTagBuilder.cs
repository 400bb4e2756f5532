using System.Collections.Generic;
using DevExpress.XtraRichEdit.API.Native;


namespace DocumentGeneration
{
    /// <summary>
    /// Class to handle tags that are conditional on the outcome of the a data table being empty or not
    /// </summary>
    class LanvovoDocumentConditionTagBuilder
    {
        private LanvovoDocumentIRDataHandler FIRDataHandler;
        
        private LanvovoDocumentContentHandler FContentHander;
        
        private LanvovoDocumentRangeBuilder FRangeHandler;
        private LanvovoDocumentLog FDocumentLog;
        
        
        public LanvovoDocumentConditionTagBuilder(LanvovoDocumentIRDataHandler AIRDataHandler, LanvovoDocumentContentHandler AContentHander, LanvovoDocumentRangeBuilder ARangeHandler, LanvovoDocumentLog ADocumentLog)
        {
            FIRDataHandler = AIRDataHandler;
            FContentHander = AContentHander;
            FRangeHandler = ARangeHandler;
            FDocumentLog = ADocumentLog;
        }
        
        /// <summary>
        /// Method to look for a data Table based on the tag and either show or hide the content based on whether any data is found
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

            if (FIRDataHandler.GetBlockConditionType(ATagName) == LanvovoBlockConditionType.bctExists)
            {
                if (dataTable.Rows.Count > 0)
                {
                    // Only the tag text is removed, then the remaining content is processed under
                    // the same parent IDs and path.
                    FContentHander.ReplaceContent(ASubDocument, ATagName, string.Empty, SearchOptions.None, ARange);
                    result = FRangeHandler.Handle(ASubDocument, ARange, AParentBlockIDs, AParentPath);
                }
                else
                {
                    // A failed condition removes the whole range, content included.
                    FContentHander.DeleteRange(ASubDocument, ARange);
                }
            }
            else
            {
                if (dataTable.Rows.Count == 0)
                {
                    FContentHander.ReplaceContent(ASubDocument, ATagName, string.Empty, SearchOptions.None, ARange);
                    result = FRangeHandler.Handle(ASubDocument, ARange, AParentBlockIDs, AParentPath);
                }
                else
                {
                    FContentHander.DeleteRange(ASubDocument, ARange);
                }
            }
            return result;
        }
    }
}
