using DevExpress.XtraRichEdit.API.Native;
using System;
using System.Linq;

namespace DocumentGeneration
{
    internal class Q_DocumentRangeBuilder
    {
    }

    /// <summary>
    /// Handles the building of ranges within a document, including bookmarks and tags.
    /// </summary>
    internal class LanvovoDocumentRangeBuilder
    {
        private LanvovoDocumentBookmarkBuilder FBookmarkHandler;
        private LanvovoDocumentTagBuilder FTagHandler;
        private LanvovoDocumentLog FDocumentLog;

        /// <summary>
        /// Sets the bookmark handler for this range builder.
        /// </summary>
        /// <param name="ABookmarkHandler">The bookmark handler to set.</param>
        public void SetBookmarkHandler(LanvovoDocumentBookmarkBuilder ABookmarkHandler)
        {
            FBookmarkHandler = ABookmarkHandler;
        }

        /// <summary>
        /// Sets the tag handler for this range builder.
        /// </summary>
        /// <param name="ATagHandler">The tag handler to set.</param>
        public void SetTagHandler(LanvovoDocumentTagBuilder ATagHandler)
        {
            FTagHandler = ATagHandler;
        }

        /// <summary>
        /// Sets the log handler for this range builder.
        /// </summary>
        /// <param name="ADocumentLog">The log handler to set.</param>
        public void SetLogHandler(LanvovoDocumentLog ADocumentLog)
        {
            FDocumentLog = ADocumentLog;
        }

        /// <summary>
        /// Handles the specified range in a sub-document, processing bookmarks and tags within the range.
        /// </summary>
        /// <param name="ASubDocument">The sub-document containing the range.</param>
        /// <param name="ARange">The range within the sub-document to handle.</param>
        /// <param name="AParentBlockIDs">The IDs of parent blocks in the hierarchy.</param>
        /// <param name="AParentPath">The path representing the hierarchy to the parent block.</param>
        /// <returns>A <see cref="LanvovoAlverelReturnCode"/> indicating the success or failure of handling the range.</returns>
        public LanvovoAlverelReturnCode Handle(
            SubDocument ASubDocument,
            DocumentRange ARange,
            LanvovoBlockId[] AParentBlockIDs,
            string AParentPath)
        {
            LanvovoAlverelReturnCode lReturnCode = LanvovoAlverelReturnCode.nbrcOK;
            // Built once up front so that each failure message below can name the same parent
            // blocks.
            String lParentBlockIdsString = String.Join(", ", AParentBlockIDs); // Join the parent block IDs into a string

            // Handle bookmarks first
            lReturnCode = FBookmarkHandler.Handle(ASubDocument, ARange, AParentBlockIDs, AParentPath);
            if (lReturnCode != LanvovoAlverelReturnCode.nbrcOK)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "An error occurred while handling bookmarks. Parent path " +
                    AParentPath + ". Parent block ids: " + lParentBlockIdsString);
                return lReturnCode;
            }

            // Handle tags after bookmarks
            lReturnCode = FTagHandler.Handle(ASubDocument, ARange, AParentBlockIDs, AParentPath);
            if (lReturnCode != LanvovoAlverelReturnCode.nbrcOK)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "An error occurred while handling tags. Parent path " +
                    AParentPath + ". Parent block ids: " + lParentBlockIdsString);
                return lReturnCode;
            }

            // Handle bookmarks again after tags
            lReturnCode = FBookmarkHandler.Handle(ASubDocument, ARange, AParentBlockIDs, AParentPath);
            if (lReturnCode != LanvovoAlverelReturnCode.nbrcOK)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "An error occurred while handling bookmarks after tags. Parent path " +
                    AParentPath + ". Parent block ids: " + lParentBlockIdsString);
                return lReturnCode;
            }

            return lReturnCode;
        }
    }
}
