// Stand-in for the word-processing engine's document server (no registry serves the engine): only
// the members that src/ calls. Binary Word is not rebuilt: DocumentFormat.Doc is written in its
// rich text form.
using System;
using System.IO;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat
    {
        PlainText = 1,
        Rtf = 2,
        Doc = 3,
        OpenXml = 4,
    }

    public enum ConflictNameAction
    {
        Rename = 0,
        Skip = 1,
    }

    public class BookmarkOptions
    {
        public ConflictNameAction ConflictNameResolution { get; set; }
    }

    public class FieldOptions
    {
        public bool UseCurrentCultureDateTimeFormat { get; set; }
    }

    public class RichEditDocumentServerOptions
    {
        public BookmarkOptions Bookmarks { get; } = new BookmarkOptions();
        public FieldOptions Fields { get; } = new FieldOptions();
    }

    public class RichEditDocumentServer : IDisposable
    {
        public RichEditDocumentServer()
        {
            Document = new Document(this);
        }

        /// <summary>
        /// The stand-in holds only managed memory, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public Document Document { get; private set; }

        public RichEditDocumentServerOptions Options { get; } = new RichEditDocumentServerOptions();

        public void SaveDocument(Stream AStream, DocumentFormat AFormat)
        {
            byte[] vBytes;
            switch (AFormat)
            {
                case DocumentFormat.PlainText:
                    vBytes = System.Text.Encoding.Default.GetBytes(DocumentExport.PlainText(Document));
                    break;
                case DocumentFormat.OpenXml:
                    vBytes = DocumentExport.Docx(Document);
                    break;
                default:
                    vBytes = System.Text.Encoding.ASCII.GetBytes(new RtfWriter(Document).Write());
                    break;
            }
            AStream.Write(vBytes, 0, vBytes.Length);
        }

        public void ExportToPdf(Stream AStream, PdfExportOptions AOptions)
        {
            // Only DocumentOptions is used. ConvertImagesToJpeg, RasterizeImages and ImageQuality
            // are ignored in this stub.
            byte[] vBytes = DocumentExport.Pdf(Document, AOptions.DocumentOptions);
            AStream.Write(vBytes, 0, vBytes.Length);
        }
    }
}

namespace DevExpress.XtraPrinting
{
    public enum PdfJpegImageQuality
    {
        Lowest = 10,
        Low = 25,
        Medium = 50,
        High = 75,
        Highest = 100,
    }

    public class PdfDocumentOptions
    {
        public string Application { get; set; }
        public string Author { get; set; }
        public string Producer { get; set; }
    }

    public class PdfExportOptions
    {
        public bool ConvertImagesToJpeg { get; set; }
        public bool RasterizeImages { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; }
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
    }
}
