/*
 * Turns a rich-edit document server's content into bytes in a caller-supplied memory stream, in
 * the format chosen by an output type. The factory picks one writer subclass per output type, and
 * each override of Write makes a single save or PDF export call and returns OK. Any exception from
 * that call is not caught here and reaches the caller. Only the PDF writer reads the settings
 * passed to the constructors, and it takes document metadata from them.
 */
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit;
using System;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.XtraPrinting;

namespace DocumentGeneration
{
    internal class Q_DocumentStreamWriter
    {
    }

    /// <summary>
    /// Any output type without its own case falls to the default branch and gets a PDF writer, so
    /// PDF is the fallback format.
    /// </summary>
    public class LanvovoDocumentStreamWriterFactory
    {
        public static LanvovoDocumentStreamWriter Create(LanvovoDocumentTemplateOutputType outputType, LanvovoTemplateSettings ASettings)
        {
            switch (outputType)
            {
                case LanvovoDocumentTemplateOutputType.dtotMicrosoftWord:
                    return new LanvovoWordDocumentStreamWriter(ASettings);
                case LanvovoDocumentTemplateOutputType.dtotMicrosoftWordX:
                    return new LanvovoWordXDocumentStreamWriter(ASettings);
                case LanvovoDocumentTemplateOutputType.dtotPlainText:
                    return new LanvovoPlainTextDocumentStreamWriter(ASettings);
                case LanvovoDocumentTemplateOutputType.dtotRitchText:
                    return new LanvovoRichTextDocumentStreamWriter(ASettings);
                case LanvovoDocumentTemplateOutputType.dtotXML:
                    return new LanvovoXMLDocumentStreamWriter(ASettings);
                default:
                    return new LanvovoPdfDocumentStreamWriter(ASettings);
            }
        }
    }

    /// <summary>
    /// Base writer that saves a document server's content directly to a stream.
    /// </summary>
    public class LanvovoDocumentStreamWriter
    {
        /// <summary>
        /// These are the settings given at construction. Of the writers here, only the PDF one
        /// reads them, for author, application and producer metadata.
        /// </summary>
        public LanvovoTemplateSettings FSettings;

        public LanvovoDocumentStreamWriter(LanvovoTemplateSettings ASettings)
        {
            FSettings = ASettings;
        }

        /// <summary>
        /// The base version writes nothing to the stream and still reports success, so a writer
        /// that doesn't override it produces empty output.
        /// </summary>
        public virtual LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

    public class LanvovoWordDocumentStreamWriter : LanvovoDocumentStreamWriter
    {
        public LanvovoWordDocumentStreamWriter(LanvovoTemplateSettings ASettings) : base(ASettings)
        {
        }

        public override LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            documentServer.SaveDocument(outputStream, DocumentFormat.Doc);
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

    public class LanvovoWordXDocumentStreamWriter : LanvovoDocumentStreamWriter
    {
        public LanvovoWordXDocumentStreamWriter(LanvovoTemplateSettings ASettings) : base(ASettings)
        {
        }

        public override LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            documentServer.SaveDocument(outputStream, DocumentFormat.OpenXml);
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

    public class LanvovoPlainTextDocumentStreamWriter : LanvovoDocumentStreamWriter
    {
        public LanvovoPlainTextDocumentStreamWriter(LanvovoTemplateSettings ASettings) : base(ASettings)
        {
        }

        public override LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            documentServer.SaveDocument(outputStream, DocumentFormat.PlainText);
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

    public class LanvovoXMLDocumentStreamWriter : LanvovoDocumentStreamWriter
    {
        public LanvovoXMLDocumentStreamWriter(LanvovoTemplateSettings ASettings) : base(ASettings)
        {            
        }

        public override LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            // The content is saved as plain text into a temporary stream first, because the bytes
            // must be re-encoded before they reach the caller's stream.
            MemoryStream lOutputStream = new MemoryStream();
            documentServer.SaveDocument(lOutputStream, DocumentFormat.PlainText);
            // The whole buffer is read as the process's default encoding and rewritten as UTF-8.
            // It is then written at the output stream's current position, which moves forward by
            // the converted length.
            byte[] lUTF8Raw = Encoding.Convert(Encoding.Default, Encoding.UTF8, lOutputStream.ToArray());
            outputStream.Write(lUTF8Raw, 0, lUTF8Raw.Length);
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

    public class LanvovoRichTextDocumentStreamWriter : LanvovoDocumentStreamWriter
    {
        public LanvovoRichTextDocumentStreamWriter(LanvovoTemplateSettings ASettings) :  base(ASettings)
        {
        }

        public override LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            documentServer.SaveDocument(outputStream, DocumentFormat.Rtf);
            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

    public class LanvovoPdfDocumentStreamWriter : LanvovoDocumentStreamWriter
    {
        public LanvovoPdfDocumentStreamWriter(LanvovoTemplateSettings ASettings) : base(ASettings)
        {
        }

        public override LanvovoAlverelReturnCode Write(RichEditDocumentServer documentServer, MemoryStream outputStream)
        {
            // Images are embedded as they are, neither converted to JPEG nor rasterized. The
            // Highest setting governs the quality of any JPEG compression the export applies.
            PdfExportOptions lOptions = new PdfExportOptions();
            lOptions.ConvertImagesToJpeg = false;
            lOptions.RasterizeImages = false;
            lOptions.ImageQuality = PdfJpegImageQuality.Highest;
            // Metadata comes straight from the settings, so a null settings object throws here;
            // this is the only writer that dereferences it.
            lOptions.DocumentOptions.Application = FSettings.Application;
            lOptions.DocumentOptions.Author = FSettings.Author;
            lOptions.DocumentOptions.Producer = FSettings.Producer;

            documentServer.ExportToPdf(outputStream, lOptions);

            return LanvovoAlverelReturnCode.nbrcOK;
        }
    }

}
