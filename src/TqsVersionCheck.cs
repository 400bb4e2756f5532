/*
 * Asks the database for its two version strings through a stored procedure and reports whether
 * both equal the versions this build expects.
 */
using System.Data;
using System.Data.SqlClient;

namespace DocumentGeneration
{
    class TqsVersionCheck
    {
        private const string __NB_TV = "2.7.0.85405";
        private const string __NB_SPV = "2.7.0.55905";

        /// <summary>
        /// Connection and command errors are not caught here: the connection is closed and the
        /// exception reaches the caller, which logs it and retries. Only an exact match of both
        /// values gives nbrcOK.
        /// </summary>
        public LanvovoAlverelReturnCode Compare(string AConnectionString)
        {
            LanvovoAlverelReturnCode vResult;

            SqlConnection vConnection = null;
            try
            {
                vConnection = new SqlConnection(AConnectionString);
                vConnection.Open();

                SqlCommand spGetAlverelVersion = new SqlCommand("dbo.CNBV", vConnection);
                spGetAlverelVersion.CommandType = CommandType.StoredProcedure;

                SqlParameter paramOutputTV = new SqlParameter("@TV", SqlDbType.Char, 16);
                paramOutputTV.Direction = ParameterDirection.InputOutput;
                paramOutputTV.Value = "0.0.0.0";
                spGetAlverelVersion.Parameters.Add(paramOutputTV);

                SqlParameter paramOutputSPV = new SqlParameter("@SPV", SqlDbType.Char, 16);
                paramOutputSPV.Direction = ParameterDirection.InputOutput;
                paramOutputSPV.Value = "0.0.0.0";
                spGetAlverelVersion.Parameters.Add(paramOutputSPV);

                spGetAlverelVersion.ExecuteNonQuery();

                if (spGetAlverelVersion.Parameters["@TV"].Value.ToString().Trim() == __NB_TV &&
                    spGetAlverelVersion.Parameters["@SPV"].Value.ToString().Trim() == __NB_SPV)
                {
                    vResult = LanvovoAlverelReturnCode.nbrcOK;
                }
                else
                {
                    vResult = LanvovoAlverelReturnCode.nbrcConnection_AlverelVersionError;
                }

            }
            finally
            {
                if (vConnection != null) vConnection.Close();
            }
            return vResult;
        }
    }
}
