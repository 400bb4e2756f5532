using System;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit;

namespace DocumentGeneration
{
    internal class Q_DocumentTagBuilder
    {
    }

    /// <summary>
    /// Class responsible for processing tags within the document, including non-repeating, repeating, and conditional tags.
    /// </summary>
    internal class LanvovoDocumentTagBuilder
    {
        private LanvovoDocumentRangeBuilder FRangeHandler;
        private LanvovoDocumentIRDataHandler FIRDataHandler;
        private LanvovoDocumentContentHandler FContentHandler;
        private Document FOutputDocument;
        private LanvovoDocumentLog FDocumentLog;
        private LanvovoTemplateSettings FSettings;

        // Referenced classes, fully initialized with the necessary parameters
        private LanvovoDocumentRepeatTagBuilder FRepeatTagHandler;
        private LanvovoDocumentNonRepeatTagBuilder FNonRepeatTagHandler;
        private LanvovoDocumentConditionTagBuilder FConditionTagHandler;

        /// <summary>
        /// Initializes a new instance of the LanvovoDocumentTagBuilder class.
        /// </summary>
        /// <param name="AIRDataHandler">Handler for the document intermediate representation (IR) data.</param>
        /// <param name="AContentHandler">Handler for document content.</param>
        /// <param name="ARangeHandler">Handler for document ranges.</param>
        /// <param name="AOutputDocument">The output document where the processed content will be inserted.</param>
        /// <param name="ADocumentLog">The log to store errors and information messages.</param>
        /// <param name="ASettings">The settings to be used in processing.</param>
        public LanvovoDocumentTagBuilder(
            LanvovoDocumentIRDataHandler AIRDataHandler,
            LanvovoDocumentContentHandler AContentHandler,
            LanvovoDocumentRangeBuilder ARangeHandler,
            Document AOutputDocument,
            LanvovoDocumentLog ADocumentLog,
            LanvovoTemplateSettings ASettings)
        {
            FIRDataHandler = AIRDataHandler;
            FContentHandler = AContentHandler;
            FRangeHandler = ARangeHandler;
            FOutputDocument = AOutputDocument;
            FDocumentLog = ADocumentLog;
            FSettings = ASettings;

            // Initialize tag handlers with necessary parameters
            FRepeatTagHandler = new LanvovoDocumentRepeatTagBuilder(FIRDataHandler, FContentHandler, FRangeHandler, FOutputDocument, ADocumentLog);
            FNonRepeatTagHandler = new LanvovoDocumentNonRepeatTagBuilder(FIRDataHandler, FContentHandler, ADocumentLog);
            FConditionTagHandler = new LanvovoDocumentConditionTagBuilder(FIRDataHandler, FContentHandler, FRangeHandler, ADocumentLog);
        }

        /// <summary>
        /// Processes all tags found within the specified document range.
        /// </summary>
        /// <param name="ASubDocument">The sub document object.</param>
        /// <param name="ARange">The range within the document.</param>
        /// <param name="AParentBlockIDs">The list of parent block IDs.</param>
        /// <param name="AParentPath">The path of the parent block.</param>
        /// <returns>Return code indicating success or failure of the operation.</returns>
        public LanvovoAlverelReturnCode Handle(SubDocument ASubDocument, DocumentRange ARange, LanvovoBlockId[] AParentBlockIDs, string AParentPath)
        {
            LanvovoAlverelReturnCode lReturnCode = LanvovoAlverelReturnCode.nbrcOK;

            // Tag ranges are found once, before any handler runs, so they are positions in the
            // document as it was before expansion.
            DocumentRange[] lTagRanges = FContentHandler.FindTags(ASubDocument, ARange, FSettings.TagPattern);

            int i = 0;
            // The loop stops at the first handler that does not return OK, and that code is
            // returned.
            while (i < lTagRanges.Length && lReturnCode == LanvovoAlverelReturnCode.nbrcOK)
            {
                DocumentRange lTagRange = lTagRanges[i];
                string lTagText = ASubDocument.GetText(lTagRange);

                // Skip empty tags
                if (lTagText.Trim() != "")
                {
                    LanvovoBlockType lBlockType = FIRDataHandler.GetBlockType(lTagText);
                    // Handle tags based on their block type
                    if (lBlockType == LanvovoBlockType.btNone)
                    {
                        lReturnCode = FNonRepeatTagHandler.Handle(ASubDocument, lTagRange, AParentBlockIDs, AParentPath, lTagText);
                        i++; // Move to the next tag
                    }
                    else if (lBlockType == LanvovoBlockType.btCondition)
                    {
                        // A condition or repeat block spans from its opening tag to the end of its
                        // closing tag. Tags in between are handled by the block handler and
                        // skipped here.
                        int closingIndex = FContentHandler.GetClosingTagIndex(ASubDocument, lTagRanges, lTagText, i);

                        if (closingIndex != -1)
                        {
                            // Construct the range from opening tag to closing tag
                            DocumentRange lConditionRange = ASubDocument.CreateRange(lTagRange.Start, lTagRanges[closingIndex].End.ToInt() - lTagRange.Start.ToInt());

                            lReturnCode = FConditionTagHandler.Handle(ASubDocument, lConditionRange, AParentBlockIDs, AParentPath, lTagText);

                            i = closingIndex + 1; // Move past the closing tag
                        } else
                        {
                            // An opening tag with no closing tag is skipped without logging
                            // anything, and processing goes on with the tag after it.
                            i++; // Move to the next tag
                        }
                    }
                    else if (lBlockType == LanvovoBlockType.btRepeat)
                    {
                        int closingIndex = FContentHandler.GetClosingTagIndex(ASubDocument, lTagRanges, lTagText, i);

                        if (closingIndex != -1)
                        {
                            // Construct the range from opening tag to closing tag
                            DocumentRange lConditionRange = ASubDocument.CreateRange(lTagRange.Start, lTagRanges[closingIndex].End.ToInt() - lTagRange.Start.ToInt());

                            lReturnCode = FRepeatTagHandler.Handle(ASubDocument, lConditionRange, AParentBlockIDs, AParentPath, lTagText);

                            i = closingIndex + 1; // Move past the closing tag
                        } else
                        {
                            i++; // Move to the next tag
                        }
                    }
                } else
                {
                    i++; // Move to the next tag
                }

            }

            // Return the result
            return lReturnCode;         
        }
    }
}
