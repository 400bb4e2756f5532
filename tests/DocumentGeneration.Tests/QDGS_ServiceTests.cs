/*
 * Runs the document generation service end to end through start-service.sh and checks what it
 * leaves in three places: the event log files it writes, the Mono registry it writes, and the
 * tables of a SqlServerStandIn database. ServiceRun owns one service process and its private temp
 * folder. The tests poll through WaitFor until an event log entry, a registry value or a database
 * row appears, then stop the service with SIGTERM. QueueRequest and Outcome write a request and
 * read its result straight in the SQLite file behind that database, so the service sees them only
 * through its own connection.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DocumentGeneration.Tests
{
    /// <summary>
    /// The service as its users run it: start-service.sh in a folder of its own, with its own
    /// registry and event log folders, against the SQL Server stand-in.
    /// </summary>
    public class QDGS_ServiceTests
    {
        /// <summary>
        /// Owns one started service process and its folder; Dispose kills the process if it is
        /// still running and deletes the folder, so every test wraps a run in using.
        /// </summary>
        private class ServiceRun : IDisposable
        {
            /// <summary>
            /// A fresh GUID per run, so no two runs share registry or event log files; it reaches
            /// the script as RUN.
            /// </summary>
            public string Folder = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// A braced upper-case GUID that is also the last part of the registry key ReadSetting
            /// reads, so a run reads back only its own settings.
            /// </summary>
            public string ServiceGuid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            private Process FProcess;

            public ServiceRun(int APort)
            {
                // Walks up parent folders from the test output folder until one holds
                // start-service.sh.
                string vRoot = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(vRoot, "start-service.sh")))
                {
                    // TrimEnd drops the trailing slash BaseDirectory carries; without it
                    // GetDirectoryName would return the same folder and the loop would not move
                    // up.
                    vRoot = Path.GetDirectoryName(vRoot.TrimEnd('/'));
                }
                // Both outputs are redirected and read asynchronously below, so the child never
                // blocks on a full pipe; the lines themselves are not kept.
                ProcessStartInfo vStart = new ProcessStartInfo("bash", Path.Combine(vRoot, "start-service.sh")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                vStart.EnvironmentVariables["RUN"] = Folder;
                vStart.EnvironmentVariables["PORT"] = APort.ToString();
                vStart.EnvironmentVariables["GUID"] = ServiceGuid;
                // Sends the service's registry writes into the run folder; ReadSetting sets the
                // same variable to read them back.
                vStart.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
                FProcess = Process.Start(vStart);
                FProcess.BeginOutputReadLine();
                FProcess.BeginErrorReadLine();
            }

            /// <summary>
            /// Concatenates every .log file under eventlog/Application, or returns an empty string
            /// before that folder exists, so WaitFor conditions simply stay false while the service
            /// starts.
            /// </summary>
            public string EventLog()
            {
                string vFolder = Path.Combine(Folder, "eventlog", "Application");
                StringBuilder vLog = new StringBuilder();
                foreach (string vFile in Directory.Exists(vFolder) ? Directory.GetFiles(vFolder, "*.log") : new string[0])
                {
                    // FileShare.ReadWrite lets the file be opened while the service still holds it
                    // open for writing.
                    using (StreamReader vReader = new StreamReader(new FileStream(vFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        vLog.AppendLine(vReader.ReadToEnd());
                    }
                }
                return vLog.ToString();
            }

            /// <summary>
            /// Polls every 250 ms; once 60 s have passed the assertion fails with the description
            /// and the whole event log, which ends the test.
            /// </summary>
            public void WaitFor(Func<bool> ACondition, string AWhat)
            {
                Stopwatch vWatch = Stopwatch.StartNew();
                while (!ACondition())
                {
                    Assert.True(vWatch.Elapsed.TotalSeconds < 60, "Not seen within 60 s: " + AWhat + "\n" + EventLog());
                    Thread.Sleep(250);
                }
            }

            public string ReadSetting(string AName)
            {
                string vKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Sysavik Technologies\Sysavik System\Installed Services\" + ServiceGuid;
                // Reads the value in a separate csharp process that uses the same
                // MONO_REGISTRY_PATH, so it sees only what the service has written to disk; the
                // printed value comes back trimmed, for example "1".
                ProcessStartInfo vStart = new ProcessStartInfo("csharp", "-e 'print(Microsoft.Win32.Registry.GetValue(@\"" + vKey + "\", \"" + AName + "\", null));'") { UseShellExecute = false, RedirectStandardOutput = true };
                vStart.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
                using (Process vProcess = Process.Start(vStart))
                {
                    string vValue = vProcess.StandardOutput.ReadToEnd().Trim();
                    vProcess.WaitForExit();
                    return vValue;
                }
            }

            /// <summary>
            /// Sends SIGTERM, as a service host's stop does, runs AWhileStopping half a second
            /// later, and tells whether the service ended.
            /// </summary>
            public bool Stop(Action AWhileStopping = null)
            {
                // Waits only for kill to deliver the signal; the service's own exit is awaited at
                // the end.
                Process.Start("kill", "-TERM " + FProcess.Id).WaitForExit();
                if (AWhileStopping != null)
                {
                    // The half second gives the service time to start stopping before
                    // AWhileStopping runs.
                    Thread.Sleep(500);
                    AWhileStopping();
                }
                // False if the service is still running after 30 s; Dispose then kills it.
                return FProcess.WaitForExit(30000);
            }

            public void Dispose()
            {
                if (!FProcess.HasExited)
                {
                    FProcess.Kill();
                    FProcess.WaitForExit(5000);
                }
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>
        /// Inserts the request row (output type 4, languages 1033, the template as UTF-8 bytes or
        /// NULL), one Name field with the value Ann, and last the trigger, whose TID and RID both
        /// equal the request id.
        /// </summary>
        private static void QueueRequest(SqlServerStandIn AServer, int ARequestId, string ATemplate)
        {
            AServer.Execute("INSERT INTO REQUESTS (IID, FIL, OTYP, LANG, FBLANG) VALUES (@p0, @p1, 4, 1033, 1033)", ARequestId, ATemplate == null ? null : Encoding.UTF8.GetBytes(ATemplate));
            AServer.Execute("INSERT INTO REQUESTDATA (IID, ID, PID, FLD, PPTH, IRPTH, TYP, LANG, VTXT) VALUES (@p0, 2, 1, 'Name', '1;-1', '', 0, 1033, 'Ann')", ARequestId);
            AServer.Execute("INSERT INTO TRIGGERS (TBB, TID, UBB, UID, HOBB, HOID, RID) VALUES (1, @p0, 1, 7, 1, 1, @p0)", ARequestId);
        }

        private static DataRow Outcome(SqlServerStandIn AServer, int ARequestId)
        {
            // Null while the request has no outcome yet; SingleOrDefault throws if it has two.
            return AServer.Execute("SELECT ERRCOD, ERRMSG, FIL FROM OUTCOMES WHERE IID = @p0", ARequestId).Rows.Cast<DataRow>().SingleOrDefault();
        }

        [Fact]
        public void ServiceGeneratesQueuedRequestsMarksFailuresAndStopsOnSigterm()
        {
            using (SqlServerStandIn vServer = new SqlServerStandIn())
            using (ServiceRun vService = new ServiceRun(vServer.Port))
            {
                // Nothing is queued before this entry, so no request can arrive before the service
                // listens.
                vService.WaitFor(() => vService.EventLog().Contains("Started listening to job triggers."), "the start");
                // One request after the other: Mono's local event log can lose one of two entries
                // written at the same moment.
                QueueRequest(vServer, 1, @"{\rtf1 Hello <Name>\par}");
                // The entry has no space after the first full stop; the keys (1;1) and (1;7) match
                // TBB;TID and UBB;UID of the trigger row.
                vService.WaitFor(() => vService.EventLog().Contains("Job execution finished successfully.Trigger Key(1;1) User Key(1;7)"), "the success's entry");
                // Request 2 has a NULL FIL, which the assertions below expect to fail with the
                // missing-FIL message.
                QueueRequest(vServer, 2, null);
                vService.WaitFor(() => vService.EventLog().Contains("Job execution failed.Trigger Key(1;2)"), "the failure's entry");

                // The first trigger is removed; the second one's status is failed (2).
                vService.WaitFor(() => string.Join(";", vServer.Execute("SELECT TID || ':' || IFNULL(STAT, '') FROM TRIGGERS").Rows.Cast<DataRow>().Select(r => r[0])) == "2:2", "the triggers' ends");
                // ERRCOD is 1 for the success and 0 for the failure, compared as int because
                // Mono.Data.Sqlite reads INT columns as int.
                Assert.Equal(1, Outcome(vServer, 1)["ERRCOD"]);
                Assert.Equal("Hello Ann", Encoding.UTF8.GetString((byte[])Outcome(vServer, 1)["FIL"]));
                Assert.Equal(0, Outcome(vServer, 2)["ERRCOD"]);
                Assert.Contains("'FIL' column is missing or has no data.", (string)Outcome(vServer, 2)["ERRMSG"]);

                // A job of ten thousand repeated rows runs for seconds: the stop waits for it, and
                // a request queued meanwhile stays pending.
                vServer.Execute("WITH RECURSIVE N(I) AS (SELECT 10 UNION ALL SELECT I + 1 FROM N WHERE I < 10009) INSERT INTO REQUESTDATA (IID, ID, PID, FLD, PPTH, IRPTH, TYP, LANG, VTXT) SELECT 3, I, 1, 'Items', '1;-1', '', 0, 1033, 'x' FROM N");
                QueueRequest(vServer, 3, @"{\rtf1 <#Items>x<#Items>\par}");
                vService.WaitFor(() => vService.EventLog().Contains("Job execution started.Trigger Key(1;3)"), "the long job's start");
                // Request 4 is queued half a second after SIGTERM, and the service must still end
                // within 30 s.
                Assert.True(vService.Stop(() => QueueRequest(vServer, 4, @"{\rtf1 Hello <Name>\par}")));
                // The long job still finished with success, so the stop waited for it.
                Assert.Equal(1, Outcome(vServer, 3)["ERRCOD"]);
                // Only trigger 4 remains, with no status: trigger 3 was removed and request 4 was
                // left untouched.
                Assert.Equal("4:", string.Join(";", vServer.Execute("SELECT TID || ':' || IFNULL(STAT, '') FROM TRIGGERS WHERE TID > 2").Rows.Cast<DataRow>().Select(r => r[0])));
            }
        }

        [Fact]
        public void DifferentVersionIsLoggedAndFlaggedInTheRegistry()
        {
            using (SqlServerStandIn vServer = new SqlServerStandIn())
            {
                // Set before the service starts, so its first version check already sees this
                // value.
                vServer.Execute("UPDATE VERSION SET TV = '2.6.0.1'");
                using (ServiceRun vService = new ServiceRun(vServer.Port))
                {
                    vService.WaitFor(() => vService.EventLog().Contains("Alverel version error."), "the version error");

                    // Mono writes its registry to disk a few seconds after a change.
                    vService.WaitFor(() => vService.ReadSetting("UpdateStatus") == "1", "UpdateStatus 1 in the registry");
                    Assert.True(vService.Stop());
                }
            }
        }

        [Fact]
        public void UnreachableDatabaseIsLoggedAndRetried()
        {
            // A listener that drops every connection: the database cannot be reached.
            TcpListener vListener = new TcpListener(IPAddress.Loopback, 0);
            vListener.Start();
            // Port 0 yields a free loopback port; the service is pointed at it while no database
            // listens there.
            int vPort = ((IPEndPoint)vListener.LocalEndpoint).Port;
            Thread vDropper = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket vSocket = vListener.AcceptSocket();
                        // A zero linger time makes Close reset the connection instead of closing
                        // it gracefully.
                        vSocket.LingerState = new LingerOption(true, 0);
                        vSocket.Close();
                    }
                }
                catch (SocketException)
                {
                }
            });
            vDropper.Start();
            using (ServiceRun vService = new ServiceRun(vPort))
            {
                try
                {
                    vService.WaitFor(() => vService.EventLog().Contains("EntryType: 1"), "the connection error");
                }
                finally
                {
                    // Stopping the listener makes AcceptSocket throw SocketException, which ends
                    // the dropper thread so Join returns; being in finally, this frees the port
                    // even when the wait fails.
                    vListener.Stop();
                    vDropper.Join();
                }

                // A working database now listens on the same port, so the service's later retry
                // connects.
                using (SqlServerStandIn vServer = new SqlServerStandIn(vPort))
                {
                    QueueRequest(vServer, 1, @"{\rtf1 Hello <Name>\par}");
                    // An outcome can only appear once the service has retried its connection and
                    // run request 1.
                    vService.WaitFor(() => Outcome(vServer, 1) != null, "the request after the retry");
                    Assert.True(vService.Stop());
                }
            }
        }
    }
}
