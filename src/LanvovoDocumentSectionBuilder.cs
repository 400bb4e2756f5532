using DevExpress.XtraRichEdit.API.Native;
using System;
using System.Data;

namespace DocumentGeneration
{
    internal class Q_DocumentSectionBuilder
    {
    }

    /// <summary>
    /// Builds document sections by processing document ranges, bookmarks, and tags.
    /// </summary>
    internal class LanvovoDocumentSectionBuilder
    {
        private SubDocument FSubDocument;
        private DataSet FTemplateDataSet;
        private DocumentRange FRange;
        private LanvovoTemplateSettings FSettings;
        private LanvovoDocumentIRDataHandler FIRDataHandler;
        private Document FOutputDocument;

        private LanvovoTemplateBackwardAdapter FTemplateBackwardAdapter;
        private LanvovoDocumentRangeBuilder FRangeHandler;
        private LanvovoDocumentBookmarkBuilder FBookmarkHandler;
        private LanvovoDocumentTagBuilder FTagHandler;
        private LanvovoDocumentContentHandler FContentHandler;
        private LanvovoBlockId[] FParentBlockIds;
        private String FParentPath;
        private LanvovoDocumentLog FDocumentLog;

        /// <summary>
        /// Initializes a new instance of the <see cref="LanvovoDocumentSectionBuilder"/> class.
        /// </summary>
        /// <param name="AOutputDocument">The target output document to which the section will be added.</param>
        /// <param name="ASubDocument">The sub-document containing the bookmarks and tags to handle.</param>
        /// <param name="ARange">The range of the document that will be processed.</param>
        /// <param name="ASettings">The settings that control tag processing and other behavior.</param>
        public LanvovoDocumentSectionBuilder(
            Document AOutputDocument,
            SubDocument ASubDocument,       
            DataSet ATemplateDataSet,
            LanvovoDocumentIRDataHandler AIRDataHandler,
            DocumentRange ARange,
            LanvovoTemplateSettings ASettings,
            LanvovoDocumentLog ADocumentLog)
        {
            FOutputDocument = AOutputDocument;
            FSubDocument = ASubDocument;
            FTemplateDataSet = ATemplateDataSet;
            FIRDataHandler = AIRDataHandler;
            FRange = ARange;
            FSettings = ASettings;
            FDocumentLog = ADocumentLog;
            // LanvovoBlockId is a value type here, since its fields are set without first creating
            // elements; the root context is the pair of ids -1 and 1 with empty IR paths.
            FParentBlockIds = new LanvovoBlockId[2];
            FParentBlockIds[0].Id = -1;
            FParentBlockIds[0].IRPath = "";
            FParentBlockIds[1].Id = 1;
            FParentBlockIds[1].IRPath = "";
            // The root path lists the ids in the opposite order to the array: 1 first, then -1.
            FParentPath = "1;-1";

            // Initialize the handlers used to build the section
            FTemplateBackwardAdapter = new LanvovoTemplateBackwardAdapter(ASubDocument, ASettings, ADocumentLog);
            FContentHandler = new LanvovoDocumentContentHandler(ASettings, ADocumentLog);
            // The range, bookmark and tag handlers refer to each other, so the range handler is
            // created empty first and wired up with setters afterwards; it cannot run before those
            // three setters have been called.
            FRangeHandler = new LanvovoDocumentRangeBuilder();
            FBookmarkHandler = new LanvovoDocumentBookmarkBuilder(FIRDataHandler, FRangeHandler, FContentHandler, ADocumentLog);
            FTagHandler = new LanvovoDocumentTagBuilder(FIRDataHandler, FContentHandler, FRangeHandler, FOutputDocument, ADocumentLog, FSettings);
            FRangeHandler.SetBookmarkHandler(FBookmarkHandler);
            FRangeHandler.SetTagHandler(FTagHandler);
            FRangeHandler.SetLogHandler(ADocumentLog);
        }

        /// <summary>
        /// Builds the document section by making it backward compatible
        /// and then handling bookmarks and tags.
        /// </summary>
        /// <returns>The result code indicating whether the section was built successfully or with errors.</returns>
        public LanvovoAlverelReturnCode Build()
        {
            LanvovoAlverelReturnCode lReturnCode = LanvovoAlverelReturnCode.nbrcOK;

            // Make the document backward compatible
            lReturnCode = FTemplateBackwardAdapter.Execute();
            if (lReturnCode != LanvovoAlverelReturnCode.nbrcOK)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "An error occurred while making the document backward compatible.");
                return lReturnCode;
            }

            // Handle the document range (bookmarks and tags within the sub-document)
            lReturnCode = FRangeHandler.Handle(FSubDocument, FRange, FParentBlockIds, FParentPath);

            return lReturnCode;
        }
    }
}
