/*
 * Loads the template into the given Document from the bytes in the FIL column of the first row of
 * the data set's first table. Load checks, in order, that the data set has a table, that the table
 * has a row and that FIL exists and is not DBNull. Each failed check is logged and returns
 * nbrcError without loading anything. For the XML output type the bytes are loaded as plain text;
 * otherwise LoadDocument is called with no stated format. Exceptions raised while loading are
 * logged and returned as nbrcError instead of being thrown.
 */
using System;
using System.Data;
using System.IO;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace DocumentGeneration
{
    public class LanvovoTemplateDocumentLoader
    {
        private DataSet FTemplateDataSet;
        
        private Document FDocument;

        private LanvovoDocumentTemplateOutputType FType;
        private LanvovoDocumentLog FDocumentLog;

        public LanvovoTemplateDocumentLoader(DataSet ATemplateDataSet, Document ADocument, LanvovoDocumentTemplateOutputType AType, LanvovoDocumentLog ADocumentLog)
        {
            FTemplateDataSet = ATemplateDataSet;
            FDocument = ADocument;
            FType = AType;
            FDocumentLog = ADocumentLog;
        }
        
        public LanvovoAlverelReturnCode Load()
        {
            if (FTemplateDataSet == null || FTemplateDataSet.Tables.Count == 0)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "TemplateDataSet is null or has no tables.");
                return LanvovoAlverelReturnCode.nbrcError;
            }

            if (FTemplateDataSet.Tables[0].Rows.Count == 0)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Template data is empty.");
                return LanvovoAlverelReturnCode.nbrcError;
            }

            // Only the first row is used; any further rows are ignored.
            DataRow row = FTemplateDataSet.Tables[0].Rows[0];
           
            // Ensure the 'FIL' column exists and has data
            if (!row.Table.Columns.Contains("FIL") || row["FIL"] == DBNull.Value)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "'FIL' column is missing or has no data.");
                return LanvovoAlverelReturnCode.nbrcError;
            }

            try
            {
                // Load document from byte array
                using (MemoryStream stream = new MemoryStream((byte[])row["FIL"]))
                {
                    if (FType == LanvovoDocumentTemplateOutputType.dtotXML)
                    {
                        FDocument.LoadDocument(stream, DevExpress.XtraRichEdit.DocumentFormat.PlainText);
                        FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Document loaded as PlainText (XML format).");
                    }
                    else
                    {
                        FDocument.LoadDocument(stream);
                        FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Document loaded successfully.");
                    }
                }
            }
            catch (InvalidCastException castEx)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Error casting 'FIL' column to byte array: " + castEx.Message);
                return LanvovoAlverelReturnCode.nbrcError;
            }
            catch (Exception ex)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Unexpected error while loading the document: " + ex.Message);
                return LanvovoAlverelReturnCode.nbrcError;
            }

            return LanvovoAlverelReturnCode.nbrcOK;
        }

    }
}
