// Test helper: runs the SQL Server stand-in (stubs/SqlServer, TDS over a SQLite file) for the tests.
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DocumentGeneration.Tests
{
    /// <summary>
    /// Runs `mono SqlServer.exe 0 DBFILE` on a free loopback port over a new temp SQLite file for
    /// as long as the instance lives. Tests fill and read the tables (see schema.sql) with Execute.
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        private const int __READY_TIMEOUT_MS = 20000;

        /// <summary>
        /// The test project has no compile reference to Mono.Data.Sqlite, so its connection is
        /// created by name (from Mono's GAC) and used through System.Data.Common.
        /// </summary>
        private const string __SQLITE_CONNECTION_TYPE = "Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

        private Process FProcess;
        private StringBuilder FErrorOutput = new StringBuilder();

        public int Port { get; private set; }
        public string DbFile { get; private set; }

        /// <summary>
        /// In the service's own form (TqsUtils), for catalog "Alverel".
        /// </summary>
        public string ConnectionString { get; private set; }

        public SqlServerStandIn() : this(0)
        {
        }

        internal SqlServerStandIn(int APort)
        {
            DbFile = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N") + ".db");
            string lExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");

            ProcessStartInfo lStartInfo = new ProcessStartInfo("mono", "\"" + lExe + "\" " + APort + " \"" + DbFile + "\"");
            lStartInfo.UseShellExecute = false;
            lStartInfo.RedirectStandardOutput = true;
            lStartInfo.RedirectStandardError = true;
            lStartInfo.CreateNoWindow = true;
            FProcess = Process.Start(lStartInfo);
            FProcess.ErrorDataReceived += (ASender, AArgs) =>
            {
                lock (FErrorOutput)
                {
                    FErrorOutput.AppendLine(AArgs.Data);
                }
            };
            FProcess.BeginErrorReadLine();

            // Port 0 lets the server pick a free port; the ready line names the port.
            Task<string> lReadyLine = FProcess.StandardOutput.ReadLineAsync();
            const string lPrefix = "listening on 127.0.0.1:";
            if (!lReadyLine.Wait(__READY_TIMEOUT_MS) || lReadyLine.Result == null || !lReadyLine.Result.StartsWith(lPrefix))
            {
                string lError;
                lock (FErrorOutput)
                {
                    lError = FErrorOutput.ToString();
                }
                Dispose();
                throw new InvalidOperationException("The SQL Server stand-in did not start: " + lError);
            }
            Port = int.Parse(lReadyLine.Result.Substring(lPrefix.Length));
            ConnectionString = new DocumentGeneration.TqsUtils().GetConnectionString("127.0.0.1," + Port, "Alverel", "test");
        }

        /// <summary>
        /// Runs parameterised SQL directly on the SQLite file; the values are @p0, @p1, ... in
        /// order (null for NULL). Returns the rows of a SELECT (columns typed object, values as
        /// Mono.Data.Sqlite reads them: int for INT, long for BIGINT, string, byte[]), else an empty
        /// table.
        /// </summary>
        public DataTable Execute(string ASql, params object[] AValues)
        {
            DataTable lTable = new DataTable();
            using (DbConnection lConnection = (DbConnection)Activator.CreateInstance(Type.GetType(__SQLITE_CONNECTION_TYPE, true)))
            {
                lConnection.ConnectionString = "Data Source=" + DbFile;
                lConnection.Open();
                using (DbCommand lCommand = lConnection.CreateCommand())
                {
                    lCommand.CommandText = ASql;
                    for (int i = 0; i < AValues.Length; i++)
                    {
                        DbParameter lParameter = lCommand.CreateParameter();
                        lParameter.ParameterName = "@p" + i;
                        lParameter.Value = AValues[i] ?? DBNull.Value;
                        lCommand.Parameters.Add(lParameter);
                    }
                    using (DbDataReader lReader = lCommand.ExecuteReader())
                    {
                        for (int i = 0; i < lReader.FieldCount; i++)
                        {
                            lTable.Columns.Add(lReader.GetName(i), typeof(object));
                        }
                        while (lReader.Read())
                        {
                            object[] lRow = new object[lReader.FieldCount];
                            lReader.GetValues(lRow);
                            lTable.Rows.Add(lRow);
                        }
                        // Runs any further statements of ASql.
                        while (lReader.NextResult())
                        {
                        }
                    }
                }
            }
            return lTable;
        }

        /// <summary>
        /// Stops the server process this instance started and deletes its SQLite file.
        /// </summary>
        public void Dispose()
        {
            if (FProcess != null)
            {
                try
                {
                    if (!FProcess.HasExited)
                    {
                        FProcess.Kill();
                        FProcess.WaitForExit(5000);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Already gone.
                }
                FProcess.Dispose();
                FProcess = null;
            }
            File.Delete(DbFile);
            File.Delete(DbFile + "-journal");
        }
    }
}
