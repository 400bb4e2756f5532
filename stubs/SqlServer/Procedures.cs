// Stand-in for SQL Server: the service's stored procedures as parameterised SQL over the SQLite file.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One result set read from SQLite: column names, their TDS types and the rows.
    /// </summary>
    class ResultSet
    {
        public List<string> Names = new List<string>();
        public List<TdsType> Types = new List<TdsType>();
        public List<object[]> Rows = new List<object[]>();
    }

    static class Procedures
    {
        /// <summary>
        /// Procedure bodies; the RPC parameters are bound by name (@NAME). A result whose columns
        /// are named "@NAME" is not sent: its first row sets those output parameters.
        /// </summary>
        private static readonly Dictionary<string, string> FBodies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "CNBV", "SELECT TV AS \"@TV\", SPV AS \"@SPV\" FROM VERSION LIMIT 1" },
            { "LQNB_GDSGT", "SELECT TBB, TID, UBB, UID, HOBB, HOID, RID FROM TRIGGERS WHERE HOBB = @HOBB AND HOID = @HOID AND STAT IS NULL ORDER BY TBB, TID" },
            { "LQNB_UTESTAT", "UPDATE TRIGGERS SET STAT = @STAT WHERE TBB = @TBB AND TID = @TID" },
            { "LQNB_RT", "DELETE FROM TRIGGERS WHERE TBB = @TBB AND TID = @TID AND UBB = @UBB AND UID = @UID AND HOBB = @HOBB AND HOID = @HOID" },
            { "LQNB_GDGT", "SELECT FIL, OTYP, LANG, FBLANG FROM REQUESTS WHERE IID = @IID" },
            {
                "LQNB_GDGTPD",
                "SELECT D.ID, D.PID, D.FLD, D.PPTH, D.IRPTH, D.TYP, D.VTXT, D.VFIL FROM REQUESTDATA D " +
                "WHERE D.IID = @IID AND (D.LANG = @LANG OR (D.LANG = @FBLANG AND NOT EXISTS " +
                "(SELECT 1 FROM REQUESTDATA L WHERE L.IID = D.IID AND L.ID = D.ID AND L.LANG = @LANG))) ORDER BY D.ID"
            },
            { "LQNB_WDGO", "INSERT OR REPLACE INTO OUTCOMES (IID, ERRCOD, ERRMSG, FIL) VALUES (@IID, @ERRCOD, @ERRMSG, @FIL)" },
        };

        /// <summary>
        /// One procedure runs at a time; SQLite is a single file anyway.
        /// </summary>
        private static readonly object FLock = new object();
        private static string FConnectionString;

        /// <summary>
        /// Uses the SQLite file ADbFile, creating the tables from schema.sql (next to the program)
        /// when it has none.
        /// </summary>
        public static void Open(string ADbFile)
        {
            FConnectionString = "Data Source=" + ADbFile;
            using (SqliteConnection lConnection = new SqliteConnection(FConnectionString))
            {
                lConnection.Open();
                using (SqliteCommand lCount = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'", lConnection))
                {
                    if (Convert.ToInt64(lCount.ExecuteScalar()) > 0)
                    {
                        return;
                    }
                }
                string lSchema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                using (SqliteCommand lCreate = new SqliteCommand(lSchema, lConnection))
                {
                    lCreate.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// AName as the client sends it, e.g. "dbo.CNBV" or "[dbo].[CNBV]".
        /// </summary>
        public static bool Exists(string AName)
        {
            return FBodies.ContainsKey(BareName(AName));
        }

        /// <summary>
        /// Runs the procedure and returns its result sets; output parameters get their new values.
        /// </summary>
        public static List<ResultSet> Run(string AName, List<TdsParameter> AParameters)
        {
            List<ResultSet> lResults = new List<ResultSet>();
            lock (FLock)
            {
                using (SqliteConnection lConnection = new SqliteConnection(FConnectionString))
                {
                    lConnection.Open();
                    using (SqliteCommand lCommand = new SqliteCommand(FBodies[BareName(AName)], lConnection))
                    {
                        foreach (TdsParameter lParameter in AParameters)
                        {
                            lCommand.Parameters.Add(new SqliteParameter(lParameter.Name, lParameter.Value ?? DBNull.Value));
                        }
                        using (SqliteDataReader lReader = lCommand.ExecuteReader())
                        {
                            do
                            {
                                // A statement with no result columns, such as the UPDATE, INSERT
                                // and DELETE bodies, is skipped here. No rows-affected count
                                // reaches the client for it, whereas SQL Server reports one per
                                // statement unless SET NOCOUNT is ON.
                                if (lReader.FieldCount > 0)
                                {
                                    ResultSet lResult = Read(lReader);
                                    if (lResult.Names[0].StartsWith("@"))
                                    {
                                        SetOutputs(lResult, AParameters);
                                    }
                                    else
                                    {
                                        lResults.Add(lResult);
                                    }
                                }
                            }
                            while (lReader.NextResult());
                        }
                    }
                }
            }
            return lResults;
        }

        private static ResultSet Read(SqliteDataReader AReader)
        {
            ResultSet lResult = new ResultSet();
            for (int i = 0; i < AReader.FieldCount; i++)
            {
                lResult.Names.Add(AReader.GetName(i));
                lResult.Types.Add(TdsType.ForDeclared(AReader.GetDataTypeName(i)));
            }
            while (AReader.Read())
            {
                object[] lRow = new object[AReader.FieldCount];
                AReader.GetValues(lRow);
                lResult.Rows.Add(lRow);
            }
            return lResult;
        }

        private static void SetOutputs(ResultSet AResult, List<TdsParameter> AParameters)
        {
            if (AResult.Rows.Count == 0)
            {
                return;
            }
            for (int i = 0; i < AResult.Names.Count; i++)
            {
                foreach (TdsParameter lParameter in AParameters)
                {
                    if (lParameter.Output && string.Equals(lParameter.Name, AResult.Names[i], StringComparison.OrdinalIgnoreCase))
                    {
                        lParameter.Value = AResult.Rows[0][i];
                    }
                }
            }
        }

        private static string BareName(string AName)
        {
            string lName = AName.Replace("[", "").Replace("]", "");
            // Only brackets and a leading dbo. are stripped. A name with a database or another
            // schema in front, which SQL Server resolves, is not found here.
            return lName.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? lName.Substring(4) : lName;
        }
    }
}
