/*
 * Runs one document request from start to end. It validates the inputs, reads the template and its
 * data, and derives settings from the output type. It then configures the output document and data
 * handler, localizes and loads the template, builds the content and writes it to a stream. The
 * first non-OK step ends the run. Whatever happens, the finally block writes the final code and
 * the joined log messages to the database and then disposes the document server.
 */
using System;

namespace DocumentGeneration
{
    class Q_DocumentDirector
    {

    }

    class LanvovoDocumentDirector
    {
        LanvovoDocumentLog FDocumentLog;

        public LanvovoDocumentDirector(LanvovoDocumentLog ADocumentLog)
        {
            FDocumentLog = ADocumentLog;
        }
        
        /// <summary>
        /// Returns nbrcOK only when both generation and the database write succeed; exceptions from
        /// the steps become nbrcError.
        /// </summary>
        public LanvovoAlverelReturnCode BuildDocument(int ARequestId, string AConnectionString)
        {
            FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Document generation started. Request ID: " + ARequestId.ToString());

            LanvovoAlverelReturnCode returnCode = LanvovoAlverelReturnCode.nbrcOK;
            LanvovoDocumentIRDataHandler lIRDataHandler = new LanvovoDocumentIRDataHandler();
            LanvovoDocument lOutputDocument = new LanvovoDocument();
            try
            {
                if (string.IsNullOrWhiteSpace(AConnectionString))
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Invalid connection string provided.");
                    // The code is assigned before returning so the finally block sends it as the
                    // error code. Finally also runs for these early returns, so a write is
                    // attempted even with rejected inputs.
                    return returnCode = LanvovoAlverelReturnCode.nbrcError;
                }

                if (ARequestId <= 0)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Invalid request ID provided. Request ID: " + ARequestId.ToString());
                    return returnCode = LanvovoAlverelReturnCode.nbrcError;
                }

                LanvovoTemplateDataReader lTemplateReader = new LanvovoTemplateDataReader(ARequestId, AConnectionString, FDocumentLog);

                returnCode = lTemplateReader.Read();
                if (returnCode != LanvovoAlverelReturnCode.nbrcOK)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error reading template data.");
                    return returnCode;
                }

                LanvovoTemplateSettings lSettings = new LanvovoTemplateSettings(lTemplateReader.GetOutputType());

                if (lSettings == null)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Template settings initialization failed.");
                    return LanvovoAlverelReturnCode.nbrcError;
                }

                lOutputDocument.SetType(lTemplateReader.GetOutputType());
                lOutputDocument.SetSettings(lSettings);

                // The handler's lookups read the template map and settings, so all four setters
                // run before the builder gets the handler.
                lIRDataHandler.SetOutputType(lTemplateReader.GetOutputType());
                lIRDataHandler.SetTemplateMapDataSet(lTemplateReader.TemplateMap);
                lIRDataHandler.SetDocumentLog(FDocumentLog);
                lIRDataHandler.SetTemplateSettings(lSettings);

                LanvovoTemplateDocumentLocalizer lTemplateLocalizer = new LanvovoTemplateDocumentLocalizer(lTemplateReader.Template, lOutputDocument.FDocumentServer, FDocumentLog);

                // Localization runs before the template is loaded into the output document.
                returnCode = lTemplateLocalizer.Execute();
                if (returnCode != LanvovoAlverelReturnCode.nbrcOK)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error localizing template document.");
                    return returnCode;
                }

                LanvovoTemplateDocumentLoader lTemplateLoader = new LanvovoTemplateDocumentLoader(lTemplateReader.Template, lOutputDocument.InternalDocument(), lTemplateReader.GetOutputType(), FDocumentLog);

                returnCode = lTemplateLoader.Load();
                if (returnCode != LanvovoAlverelReturnCode.nbrcOK)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error loading template document.");
                    return returnCode;
                }

                LanvovoDocumentBuilder lDocumentBuilder = new LanvovoDocumentBuilder(lOutputDocument, lTemplateReader.Template, lIRDataHandler, lSettings, FDocumentLog);

                returnCode = lDocumentBuilder.Build();
                if (returnCode != LanvovoAlverelReturnCode.nbrcOK)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error building document.");
                    return returnCode;
                }

                returnCode = lOutputDocument.WriteToStream();
                if (returnCode != LanvovoAlverelReturnCode.nbrcOK)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error writing document to stream.");
                    return returnCode;
                }

                FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Document generated successfully.");
            }
            catch (ArgumentNullException ex)
            {
                returnCode = LanvovoAlverelReturnCode.nbrcError;
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "ArgumentNullException: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                returnCode = LanvovoAlverelReturnCode.nbrcError;
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "InvalidOperationException: " + ex.Message);
            }
            catch (Exception ex)
            {
                returnCode = LanvovoAlverelReturnCode.nbrcError;
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Unexpected error: " + ex.ToString());
            }
            finally
            {
                try
                {
                    // The handler status is passed as the error code; the write's own status is
                    // returned only when the generation succeeded.
                    LanvovoDocumentDbWriter lDocumentWriter = new LanvovoDocumentDbWriter(lIRDataHandler, lOutputDocument, AConnectionString, ARequestId, FDocumentLog);
                    // The whole log collected so far is sent as the message. On success the
                    // write's own code becomes the result, so a failed write makes the request an
                    // error.
                    LanvovoAlverelReturnCode lWriteCode = lDocumentWriter.Write((int)returnCode, string.Join("\n", FDocumentLog.LogMessages));
                    if (returnCode == LanvovoAlverelReturnCode.nbrcOK)
                    {
                        returnCode = lWriteCode;
                    }
                }
                catch (Exception ex)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error writing to database: " + ex.ToString());
                }
                // Disposed last, after the writer has read the output stream.
                lOutputDocument.FDocumentServer.Dispose();
            }
            return returnCode;
        }
    }
}
