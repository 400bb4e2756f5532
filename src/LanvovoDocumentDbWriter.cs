/*
 * Stores one request's result in the database. Write opens a new connection and sends the request
 * ID, an error code, a message and the output document's bytes to a stored procedure. A missing or
 * empty output stream is logged as an error but still written as an empty byte array. SQL errors
 * and any other exceptions are logged and turned into nbrcError, so failure is reported by return
 * code rather than by throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DocumentGeneration
{
    class Q_DocumentDbWriter
    {
    }

    class LanvovoDocumentDbWriter
    {
        LanvovoDocumentIRDataHandler FIRDataHandler;
        LanvovoDocument FDocument;
        string FConnectionString;
        int FRequestId;
        LanvovoDocumentLog FDocumentLog;

        public LanvovoDocumentDbWriter(LanvovoDocumentIRDataHandler AIRDataHandler, LanvovoDocument ADocument, string AConnectionString, int ARequestId, LanvovoDocumentLog ADocumentLog)
        {
            FIRDataHandler = AIRDataHandler;
            FDocument = ADocument;
            FConnectionString = AConnectionString;
            FRequestId = ARequestId;
            FDocumentLog = ADocumentLog;
        }

        public LanvovoAlverelReturnCode Write(int AErrorCode, string AErrorMessage)
        {
            LanvovoAlverelReturnCode returnCode = LanvovoAlverelReturnCode.nbrcOK;
            if (FDocument.FOutputStream == null || FDocument.FOutputStream.Length == 0)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Document output stream is null or empty");
            }
            // Without a stream an empty array is sent, so the binary parameter still has a value.
            byte[] lFileBytes = FDocument.FOutputStream != null ? FDocument.FOutputStream.ToArray() : new byte[0];
            try
            {
                // The using block closes the connection on success and on failure.
                using (SqlConnection connection = new SqlConnection(FConnectionString))
                {
                    connection.Open();
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Database connection established.");

                    SqlCommand command = new SqlCommand("dbo.LQNB_WDGO", connection)
                    {
                        CommandType = CommandType.StoredProcedure
                    };

                    // Parameter sizes follow the data: the message size is its length plus one,
                    // and the file size is its byte count.
                    command.Parameters.AddRange(new SqlParameter[]
                    {
                    new SqlParameter("@IID", SqlDbType.BigInt) { Value = FRequestId },
                    new SqlParameter("@ERRCOD", SqlDbType.Int) { Value = AErrorCode },
                    new SqlParameter("@ERRMSG", SqlDbType.NVarChar, AErrorMessage.Length + 1) { Value = AErrorMessage },
                    new SqlParameter("@FIL", SqlDbType.VarBinary, lFileBytes.Length) { Value = lFileBytes }
                    });

                    command.ExecuteNonQuery();
                    FDocumentLog.LogMessage(LanvovoLogMessageType.Info, "Output written to database.");
                }
            }
            catch (SqlException ex)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "SQL Error: " + ex.Message);
                returnCode = LanvovoAlverelReturnCode.nbrcError;
            }
            catch (Exception ex)
            {
                FDocumentLog.LogMessage(LanvovoLogMessageType.Error, "Unexpected error: " + ex.Message);
                returnCode = LanvovoAlverelReturnCode.nbrcError;
            }
            return returnCode;
        }
    }
}
