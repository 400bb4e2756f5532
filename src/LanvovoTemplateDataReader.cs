/*
 * Loads the template for one request from SQL Server through two stored procedures into two public
 * DataSets. Read must run first. It fills Template, stops if it has no rows, and otherwise passes
 * the first row's LANG and FBLANG values to the second procedure, which fills TemplateMap.
 * GetOutputType then reads the OTYP column of that same first row, so it relies on a successful
 * Read.
 */
using System.Data;
using System.Data.SqlClient;

namespace DocumentGeneration
{
    public class LanvovoTemplateDataReader
    {
        private int FRequestID;
        private string FConnectionString;
        private LanvovoDocumentLog FDocumentLog;

        /// <summary>
        /// Template receives the table named Input from the first procedure, and later code reads
        /// only Tables[0] row 0.
        /// </summary>
        public DataSet Template = new DataSet();
        /// <summary>
        /// TemplateMap receives the table named InputDetails from the second procedure and stays
        /// unfilled when Read stops early.
        /// </summary>
        public DataSet TemplateMap = new DataSet();

        public LanvovoTemplateDataReader(int ARequestID, string AConnectionString, LanvovoDocumentLog ADocumentLog)
        {
            FRequestID = ARequestID;
            FConnectionString = AConnectionString;
            FDocumentLog = ADocumentLog;
        }

        /// <summary>
        /// Returns nbrcOK on success. Returns nbrcError when the template has no rows or a
        /// SqlException occurs. Any other exception is logged and rethrown, so callers must handle
        /// both an error code and an exception.
        /// </summary>
        public LanvovoAlverelReturnCode Read() // LQNB_GDGT // LQNB_GDGTPD
        {
            LanvovoAlverelReturnCode LReturnCode = LanvovoAlverelReturnCode.nbrcOK;
            try
            {
                using (SqlConnection LConnection = new SqlConnection(this.FConnectionString))
                {
                    LConnection.Open();

                    using (SqlCommand LCommand = new SqlCommand("dbo.LQNB_GDGT", LConnection))
                    {
                        LCommand.CommandType = CommandType.StoredProcedure;
                        // The request ID is sent in its string form, so 42 is passed as "42".
                        LCommand.Parameters.Add(new SqlParameter("@IID", this.FRequestID.ToString()));
                        using (SqlDataAdapter LDataAdapter = new SqlDataAdapter(LCommand))
                        {
                            LDataAdapter.Fill(this.Template, "Input");
                        }
                    }

                    // Stopping here keeps the next command from reading row 0, which would throw
                    // on an empty table; leaving the using block still closes the connection.
                    if (this.Template.Tables[0].Rows.Count == 0)
                    {
                        FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Template table is empty.");
                        return LanvovoAlverelReturnCode.nbrcError;
                    }

                    using (SqlCommand LCommand = new SqlCommand("dbo.LQNB_GDGTPD", LConnection))
                    {
                        LCommand.CommandType = CommandType.StoredProcedure;
                        LCommand.Parameters.Add(new SqlParameter("@IID", this.FRequestID.ToString()));
                        // The casts expect LANG and FBLANG to come back as int values; a DBNull or
                        // another type throws InvalidCastException, which the general catch logs
                        // and rethrows.
                        LCommand.Parameters.Add(new SqlParameter("@LANG", (int)this.Template.Tables[0].Rows[0]["LANG"]));
                        LCommand.Parameters.Add(new SqlParameter("@FBLANG", (int)this.Template.Tables[0].Rows[0]["FBLANG"]));
                        using (SqlDataAdapter LDataAdapter = new SqlDataAdapter(LCommand))
                        {
                            LDataAdapter.Fill(this.TemplateMap, "InputDetails");
                        }
                    }
                }
            }
            catch (SqlException SQLExcept)
            {
                LReturnCode = LanvovoAlverelReturnCode.nbrcError;
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "SQL error occurred: " + SQLExcept.Message);
            }
            catch (System.Exception Excecpt)
            {
                LReturnCode = LanvovoAlverelReturnCode.nbrcError;
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Unexpected error occurred: " + Excecpt.Message);
                throw;
            }
            return LReturnCode;
        }


        /// <summary>
        /// Casts the OTYP column of the first template row to the output type enum, so a stored 7
        /// maps to dtotXML.
        /// </summary>
        public LanvovoDocumentTemplateOutputType GetOutputType()
        {
            return (LanvovoDocumentTemplateOutputType)this.Template.Tables[0].Rows[0]["OTYP"];
        }
    }
}
