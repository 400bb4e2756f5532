using System;
using System.Data;
using System.Globalization;
using System.Threading;
using DevExpress.XtraRichEdit;
namespace DocumentGeneration
{
    /// <summary>
    /// Handles localization for document templates by setting the culture based on the template's language ID.
    /// </summary>
    public class LanvovoTemplateDocumentLocalizer
    {
        private DataSet FTemplateDataSet;
        private RichEditDocumentServer FDocumentServer;
        private LanvovoDocumentLog FDocumentLog;

        /// <summary>
        /// Initializes a new instance of the <see cref="LanvovoTemplateDocumentLocalizer"/> class.
        /// </summary>
        /// <param name="ATemplateDataSet">The template data set.</param>
        /// <param name="ADocumentServer">The document server.</param>
        /// <param name="ADocumentLog">The document log for error and information messages.</param>
        public LanvovoTemplateDocumentLocalizer(DataSet ATemplateDataSet, RichEditDocumentServer ADocumentServer, LanvovoDocumentLog ADocumentLog)
        {
            FTemplateDataSet = ATemplateDataSet;
            FDocumentServer = ADocumentServer;
            FDocumentLog = ADocumentLog;
        }

        /// <summary>
        /// Executes the localization process by setting the culture according to the template's language ID.
        /// </summary>
        /// <returns>A <see cref="LanvovoAlverelReturnCode"/> indicating the success or failure of the operation.</returns>
        public LanvovoAlverelReturnCode Execute()
        {
            // Only the first row of the first table is read; any further rows or tables have no
            // effect on the culture.
            if (FTemplateDataSet == null || FTemplateDataSet.Tables.Count == 0 || FTemplateDataSet.Tables[0].Rows.Count == 0)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Template DataSet is empty or null.");
                return LanvovoAlverelReturnCode.nbrcError;
            }

            DataRow row = FTemplateDataSet.Tables[0].Rows[0];

            try
            {
                // Check if the LANG column exists in the DataRow
                if (!row.Table.Columns.Contains("LANG"))
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "'LANG' column not found in DataRow.");
                    return LanvovoAlverelReturnCode.nbrcError;
                }

                // Validate language ID
                if (row["LANG"] == DBNull.Value || !int.TryParse(row["LANG"].ToString(), out int languageID))
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Invalid or missing language ID in 'LANG' column.");
                    return LanvovoAlverelReturnCode.nbrcError;
                }

                // Attempt to create a culture based on the language ID
                CultureInfo culture = null;
                try
                {
                    // The language ID is treated as a Windows LCID; an ID the system does not know
                    // raises CultureNotFoundException, which is logged here rather than in the
                    // general handler.
                    culture = new CultureInfo(languageID);
                }
                catch (CultureNotFoundException cultureEx)
                {
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Error, $"Culture not found for language ID {languageID}: {cultureEx.Message}");
                    return LanvovoAlverelReturnCode.nbrcError;
                }

                // Set the culture for the current thread
                Thread.CurrentThread.CurrentCulture = culture;
                // The culture is set on the calling thread only, so the later steps that format
                // dates and numbers must run on this same thread.
                Thread.CurrentThread.CurrentUICulture = culture;

                // Update formatting for document server
                FDocumentServer.Options.Fields.UseCurrentCultureDateTimeFormat = true;
                // With this flag set, date fields take their format from the thread culture set
                // just above, so this step must run before any fields are updated.
                FDocumentLog.LogMessage(LanvovoLogMessageType.Info, $"Culture set to: {culture.Name}");

                return LanvovoAlverelReturnCode.nbrcOK;
            }
            catch (Exception ex)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, $"Unexpected error occurred: {ex.Message}");
                return LanvovoAlverelReturnCode.nbrcError;
            }
        }
    }
}
