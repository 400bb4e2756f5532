/*
 * Wraps a DevExpress rich-edit server whose document is filled elsewhere and then written to an
 * in-memory stream. SetType and SetSettings must both be called before WriteToStream, because the
 * writer is picked from their stored values.
 */
using System.IO;

using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace DocumentGeneration
{
    class LanvovoDocument
    {
        private LanvovoDocumentTemplateOutputType FType;
        private LanvovoTemplateSettings FSettings;
        public RichEditDocumentServer FDocumentServer = new RichEditDocumentServer();
        public MemoryStream FOutputStream = new MemoryStream();

        public LanvovoDocument()
        {
            // ConflictNameAction.Skip keeps the server from adding a bookmark whose name is
            // already in use when inserted content brings bookmarks with it.
            FDocumentServer.Options.Bookmarks.ConflictNameResolution = ConflictNameAction.Skip;
        }

        public void SetType(LanvovoDocumentTemplateOutputType AType)
        {
            FType = AType;
        }

        public void SetSettings(LanvovoTemplateSettings ASettings)
        {
            FSettings = ASettings;
        }

        public Document InternalDocument()
        {
            return FDocumentServer.Document;
        }

        public LanvovoAlverelReturnCode WriteToStream()
        {
            return LanvovoDocumentStreamWriterFactory.Create(FType, FSettings).Write(FDocumentServer, FOutputStream);
        }
    }
}
