/*
 * Runs as a Windows service that polls a SQL Server queue for document-generation triggers and
 * processes each trigger on its own task. OnStart reads the install GUID from the assembly folder,
 * loads the registry settings, ensures the event-log source exists and starts a one-second timer.
 * Each tick checks the database version, reads queued triggers into a shared DataSet and starts
 * one task per row. A task claims its trigger and builds the document, then removes the trigger on
 * success or marks it failed when the build returns an error code. The registry entry must be read
 * before WriteToEventLog or any connection string is used, and OnStop waits for the tasks still
 * listed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace DocumentGeneration
{
    public class QDGS_Service : ServiceBase
    {
        private const int __INTERVAL_TIMER_SECONDS = 1;

        /// <summary>
        /// Reused for every poll; _StartJobs empties its first table after each read.
        /// </summary>
        private DataSet dsQueue = new DataSet();
        private TqsInstalledServiceRegEntry FInstalledServiceRegEntry;
        private TqsUtils FUtils = new TqsUtils();
        private System.Threading.Timer IntervalTimer;
        private TqsVersionCheck FVersionCheck = new TqsVersionCheck();
        private IContainer components;

        private string FLastErrorMessage = "";

        /// <summary>
        /// Tasks started for triggers; finished ones are removed before each new batch, and OnStop
        /// waits on those that remain.
        /// </summary>
        private List<Task> FTaskList = new List<Task>();

        public QDGS_Service()
        {
            this.InitializeComponent();
            this.AutoLog = false;
        }

        /// <summary>
        /// A message equal to the previous one, whatever its type, is not written again, so two
        /// polls failing with the same error produce one entry. The source is the registry service
        /// name, so the registry entry must be read first.
        /// </summary>
        public void WriteToEventLog(string AMessage, EventLogEntryType AType)
        {
            if (FLastErrorMessage != AMessage)
            {
                FLastErrorMessage = AMessage;
                using (EventLog vEventLog = new System.Diagnostics.EventLog("Application"))
                {
                    vEventLog.Source = FInstalledServiceRegEntry.ServiceName;
                    vEventLog.Log = "Application";
                    vEventLog.WriteEntry(AMessage, AType, 1, 0);
                }
            }
        }

        /// <summary>
        /// Fills AQueue from the queue stored procedure for this service's home organization. Any
        /// exception is logged and turned into nbrcReadQueueError, and the connection is closed in
        /// both cases.
        /// </summary>
        private LanvovoAlverelReturnCode _ReadQueue(DataSet AQueue)
        {
            LanvovoAlverelReturnCode vRC = LanvovoAlverelReturnCode.nbrcOK;
            SqlConnection vConnection = null;
            try
            {
                vConnection = new SqlConnection(FUtils.GetConnectionString(FInstalledServiceRegEntry.AlverelServer, FInstalledServiceRegEntry.Alverel, FInstalledServiceRegEntry.ApplicationName));
                vConnection.Open();

                SqlDataAdapter vAdapter = new SqlDataAdapter("", vConnection);

                SqlCommand sp = new SqlCommand("dbo.LQNB_GDSGT", vConnection);
                sp.Parameters.Add(new SqlParameter("@HOBB", FInstalledServiceRegEntry.HomeOrganizationKey.Birthbase));
                sp.Parameters.Add(new SqlParameter("@HOID", FInstalledServiceRegEntry.HomeOrganizationKey.Identifier));
                sp.CommandType = CommandType.StoredProcedure;

                vAdapter.SelectCommand = sp;

                // Fill adds the rows to the DataSet's first table, which _StartJobs then reads as
                // Tables[0].
                vAdapter.Fill(AQueue);
                vRC = LanvovoAlverelReturnCode.nbrcOK;
            }
            catch (System.Exception vException)
            {
                this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
                vRC = LanvovoAlverelReturnCode.nbrcReadQueueError;
            }
            finally
            {
                if (vConnection != null) vConnection.Close();
            }
            return vRC;
        }

        private void _ClearFinishedJobs()
        {
            // Walks backwards so that RemoveAt does not shift the entries still to be checked.
            for (int i = FTaskList.Count - 1; i >= 0; i--)
            {
                if (FTaskList[i].IsCanceled || FTaskList[i].IsCompleted || FTaskList[i].IsFaulted)
                {
                    FTaskList.RemoveAt(i);
                }
            }
        }

        private void _CheckTriggers()
        {
            try
            {
                if (_ReadQueue(dsQueue) == LanvovoAlverelReturnCode.nbrcOK)
                {
                    // Finished jobs are dropped first, so a row that fails to start does not keep
                    // them in the list.
                    _ClearFinishedJobs();
                    _StartJobs(dsQueue);
                }
            }
            catch (System.Exception vException)
            {
                this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The TriggerData is built from the row on the calling thread before the task starts, so a
        /// column of an unexpected type throws here, out of _StartJobs, rather than inside the
        /// task.
        /// </summary>
        private void _HandleJob(DataRow ATrigger)
        {
            // Exceptions from any step inside the task, including _RemoveTrigger, are caught below
            // and written to the event log.
            var vTask = System.Threading.Tasks.Task.Factory.StartNew((obj) =>
            {
                TriggerData vTriggerData = obj as TriggerData;
                if (vTriggerData != null)
                {
                    LanvovoAlverelReturnCode vRC;
                    try
                    {
                        //claim the job
                        vRC = _SetJobStatus(vTriggerData, LanvovoDocumentGenerationJobStatus.dgjsPicked);
                        // Only a successful claim leads to execution; a failed claim has already
                        // been logged by _SetJobStatus, and the task ends.
                        if (vRC == LanvovoAlverelReturnCode.nbrcOK)
                        {
                            string vTriggerDataDetail = @"Trigger Key(" + vTriggerData.TriggerKeyBirthbase.ToString() + ";" + vTriggerData.TriggerKeyIdentifier.ToString() + ") " +
                                                        @"User Key(" + vTriggerData.UserKeyBirthbase.ToString() + ";" + vTriggerData.UserKeyIdentifier.ToString() + ")";

                            WriteToEventLog(@"Job execution started." + vTriggerDataDetail, EventLogEntryType.Information);
                            //Execute job
                            vRC = _ExecuteJob(vTriggerData);
                            
                            if (vRC == LanvovoAlverelReturnCode.nbrcOK)
                            {
                                WriteToEventLog(@"Job execution finished successfully." + vTriggerDataDetail, EventLogEntryType.Information);
                                //Remove trigger
                                _RemoveTrigger(vTriggerData);
                            }
                            else
                            {
                                WriteToEventLog(@"Job execution failed." + vTriggerDataDetail + @".Return code : " + vRC.ToString(), EventLogEntryType.Error);
                                //job failed
                                _SetJobStatus(vTriggerData, LanvovoDocumentGenerationJobStatus.dgjsFailed);
                            }
                        }
                    }
                    catch (System.Exception vException)
                    {
                        this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
                        vRC = LanvovoAlverelReturnCode.nbrcError;
                    }
                }
            }, new TriggerData()
            {
                TriggerKeyBirthbase = (int)ATrigger["TBB"],
                TriggerKeyIdentifier = (long)ATrigger["TID"],
                UserKeyBirthbase = (int)ATrigger["UBB"],
                UserKeyIdentifier = (long)ATrigger["UID"],
                HOKeyBirthbase = (int)ATrigger["HOBB"],
                HOKeyIdentifier = (long)ATrigger["HOID"],
                RequestID = (int)ATrigger["RID"]
            });
            FTaskList.Add(vTask);
        }

        private void _StartJobs(DataSet AQueue)
        {
            try
            {
                // Each row becomes one task; the loop stops at the first row that throws, and the
                // rows after it are cleared without being started.
                foreach (DataRow vRow in AQueue.Tables[0].Rows)
                {
                    _HandleJob(vRow);
                }
            }
            finally
            {
                // Rows are cleared, even after a failed cast, so the next Fill into the same
                // DataSet does not re-run triggers already started.
                AQueue.Tables[0].Rows.Clear();
            }
        }

        /// <summary>
        /// Runs the status stored procedure for one trigger, passing the status as its integer
        /// value. A failure is logged and returns nbrcClaimJobStatusError for either status.
        /// </summary>
        private LanvovoAlverelReturnCode _SetJobStatus(TriggerData ATrigger, LanvovoDocumentGenerationJobStatus AStatus)
        {
            LanvovoAlverelReturnCode vRC;
            SqlConnection vConnection = null;
            try
            {
                vConnection = new SqlConnection(FUtils.GetConnectionString(FInstalledServiceRegEntry.AlverelServer, FInstalledServiceRegEntry.Alverel, FInstalledServiceRegEntry.ApplicationName));
                vConnection.Open();

                SqlCommand sp = new SqlCommand("dbo.LQNB_UTESTAT", vConnection);
                
                sp.CommandType = CommandType.StoredProcedure;

                sp.Parameters.Add(new SqlParameter("@TBB", ATrigger.TriggerKeyBirthbase));
                sp.Parameters.Add(new SqlParameter("@TID", ATrigger.TriggerKeyIdentifier));
                sp.Parameters.Add(new SqlParameter("@STAT", (int) AStatus));
                
                sp.ExecuteNonQuery();

                vRC = LanvovoAlverelReturnCode.nbrcOK;
            }
            catch (System.Exception vException)
            {
                this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
                vRC = LanvovoAlverelReturnCode.nbrcClaimJobStatusError;
            }
            finally
            {
                if (vConnection != null) vConnection.Close();
            }
            return vRC;
        }

        /// <summary>
        /// Deletes the trigger through its stored procedure using all six keys. It has no catch, so
        /// an exception reaches the catch inside the job task.
        /// </summary>
        private void _RemoveTrigger(TriggerData ATrigger)
        {
            SqlConnection vConnection = null;
            try
            {
                vConnection = new SqlConnection(FUtils.GetConnectionString(FInstalledServiceRegEntry.AlverelServer, FInstalledServiceRegEntry.Alverel, FInstalledServiceRegEntry.ApplicationName));
                vConnection.Open();

                SqlCommand sp = new SqlCommand("dbo.LQNB_RT", vConnection);

                sp.CommandType = CommandType.StoredProcedure;

                sp.Parameters.Add(new SqlParameter("@TBB", ATrigger.TriggerKeyBirthbase));
                sp.Parameters.Add(new SqlParameter("@TID", ATrigger.TriggerKeyIdentifier));
                sp.Parameters.Add(new SqlParameter("@UBB", ATrigger.UserKeyBirthbase));
                sp.Parameters.Add(new SqlParameter("@UID", ATrigger.UserKeyIdentifier));
                sp.Parameters.Add(new SqlParameter("@HOBB", ATrigger.HOKeyBirthbase));
                sp.Parameters.Add(new SqlParameter("@HOID", ATrigger.HOKeyIdentifier));

                sp.ExecuteNonQuery();
                
            }
            finally
            {
                if (vConnection != null) vConnection.Close();
            }
        }

        /// <summary>
        /// Each job gets its own log, and all its messages go into one event-log entry joined by
        /// newlines: Information when the result is nbrcOK, Error otherwise. An exception from
        /// BuildDocument becomes nbrcError, with its full text added to the log.
        /// </summary>
        private LanvovoAlverelReturnCode _ExecuteJob(TriggerData ATrigger)
        {
            LanvovoAlverelReturnCode vRC = LanvovoAlverelReturnCode.nbrcOK;
            LanvovoDocumentLog vLog = new LanvovoDocumentLog();
            try
            {
                var vDirector = new LanvovoDocumentDirector(vLog);
                vRC = vDirector.BuildDocument(ATrigger.RequestID, FUtils.GetConnectionString(FInstalledServiceRegEntry.AlverelServer, FInstalledServiceRegEntry.Alverel, FInstalledServiceRegEntry.ApplicationName));
            }
            catch (Exception e)
            {
                vRC = LanvovoAlverelReturnCode.nbrcError;
                vLog.LogMessage(LanvovoLogMessageType.Error, e.ToString());
            }
            finally
            {
                WriteToEventLog(string.Join("\n", vLog.LogMessages.ToArray()), vRC == LanvovoAlverelReturnCode.nbrcOK ? EventLogEntryType.Information : EventLogEntryType.Error);
            }
            return vRC;
        }

        /// <summary>
        /// Sets the due time and the period to the same value; disabling sets both to
        /// Timeout.Infinite.
        /// </summary>
        private void _SetTimerEnabled(bool AEnabled, int ASeconds)
        {
            if (AEnabled)
            {
                TimeSpan vTimeSpan = new TimeSpan(0, 0, ASeconds);
                IntervalTimer.Change(vTimeSpan, vTimeSpan);
            }
            else
            {
                IntervalTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Asks the service control manager to stop the service registered under the registry name,
        /// and blocks until it reports Stopped.
        /// </summary>
        private void _ForceStopService()
        {
            //stop service
            ServiceController vServiceController = new ServiceController(this.FInstalledServiceRegEntry.ServiceName);
            vServiceController.Stop();
            vServiceController.WaitForStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// The timer is switched off first so that no callback starts while this one is still
        /// polling. Each branch below turns it back on, except the version-error branch, which
        /// stops the service.
        /// </summary>
        private void IntervalTimer_Elapsed(object state)
        {
            try
            {
                _SetTimerEnabled(false, 0);

                LanvovoAlverelReturnCode vRC = LanvovoAlverelReturnCode.nbrcOK;
                try
                {
                    // Any exception from the version check, such as a failed connection, is logged
                    // and treated as nbrcConnection_AlverelVersionCheckError, which retries in
                    // five seconds.
                    vRC = FVersionCheck.Compare(FUtils.GetConnectionString(FInstalledServiceRegEntry.AlverelServer, FInstalledServiceRegEntry.Alverel, FInstalledServiceRegEntry.ApplicationName));
                }
                catch (System.Exception vException)
                {
                    this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
                    vRC = LanvovoAlverelReturnCode.nbrcConnection_AlverelVersionCheckError;
                }
                if (vRC == LanvovoAlverelReturnCode.nbrcOK)
                {
                    _CheckTriggers();
                    _SetTimerEnabled(true, __INTERVAL_TIMER_SECONDS);
                }
                else if (vRC == LanvovoAlverelReturnCode.nbrcConnection_AlverelVersionError)
                {
                    this.WriteToEventLog(@"Alverel version error.", EventLogEntryType.Warning);
                    // A version mismatch marks the registry entry as needing an update and stops
                    // the service; a failed registry write is logged and does not prevent the
                    // stop.
                    FInstalledServiceRegEntry.UpdateStatus = TqsServiceUpdateStatus.susUpdateRequired;
                    //update db to set service registration as dirty or outdated
                    try
                    {
                        this.FInstalledServiceRegEntry.Write();
                    }
                    catch (System.Exception vException)
                    {
                        this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
                    }

                    _ForceStopService();
                }
                else if (vRC == LanvovoAlverelReturnCode.nbrcConnection_AlverelVersionCheckError)
                {
                    // A failed check and any other return code both retry after five seconds
                    // instead of the usual one.
                    _SetTimerEnabled(true, 5);
                }
                else
                {
                    _SetTimerEnabled(true, 5);
                }
            }
            catch (System.Exception vException)
            {
                this.WriteToEventLog(vException.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Takes the name of the folder holding the executable: for an assembly at
        /// ".../ABC/Service.exe" it returns "ABC".
        /// </summary>
        private string _GetServiceGUID()
        {
            return Path.GetFileName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase));
        }

        private void _ReadRegistrySettings(string AServiceGUID)
        {
            FInstalledServiceRegEntry = new TqsInstalledServiceRegEntry(AServiceGUID);
            FInstalledServiceRegEntry.Read();
        }

        /// <summary>
        /// Registers the service name as a source in the Application log when it is missing; the
        /// three-second pause happens only when the source has just been created.
        /// </summary>
        private void _CreateEventLogSource()
        {
            if (!EventLog.SourceExists(FInstalledServiceRegEntry.ServiceName))
            {
                EventLog.CreateEventSource(new EventSourceCreationData(FInstalledServiceRegEntry.ServiceName, "Application")
                {
                    MessageResourceFile = @"QS_ResourceTexts.res"
                });
                Thread.Sleep(3000);
            }
        }

        private void _CreateTimer(int AIntervalSeconds)
        {
            TimeSpan vIntervalTimeSpan = new TimeSpan(0, 0, AIntervalSeconds);
            this.IntervalTimer = new Timer(new TimerCallback(IntervalTimer_Elapsed), null, vIntervalTimeSpan, vIntervalTimeSpan);
        }

        /// <summary>
        /// The order matters: the GUID locates the registry entry, and that entry gives the service
        /// name used by WriteToEventLog and the event source; only then is the timer created. With
        /// an empty GUID it logs under the service's own name and returns without a timer.
        /// </summary>
        private void _DoWork()
        {
            string vGUID = _GetServiceGUID();
            //If cannot get service GUID at startup, it means the service won't be able to 
            //get installed service registry entry.
            if (vGUID == "")
            {
                EventLog.WriteEntry(this.ServiceName, "Unable to get service GUID", EventLogEntryType.Error);
                return;
            }
            _ReadRegistrySettings(vGUID);
            _CreateEventLogSource();
            // When the framework check fails, the service stops itself before any timer exists.
            if (!FUtils.IsDotnetFrameworkExists())
            {
                WriteToEventLog(".net framework version 4.7.2 and above is required.", EventLogEntryType.Error);
                _ForceStopService();
                return;
            }
            WriteToEventLog(@"Started listening to job triggers.", EventLogEntryType.Information);
            _CreateTimer(__INTERVAL_TIMER_SECONDS);
        }

        /// <summary>
        /// A startup exception is logged under the service's own name and OnStart still returns,
        /// leaving the service running without a timer.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                _DoWork();
            }
            catch (System.Exception vException)
            {
                EventLog.WriteEntry(this.ServiceName, vException.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            if (this.IntervalTimer != null)
            {
                // Stops further callbacks before disposing the timer, so no job starts while the
                // running ones are awaited.
                this.IntervalTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.IntervalTimer.Dispose();
                this.IntervalTimer = null;
            }
            // Waits for every job task still in the list; tasks already removed by
            // _ClearFinishedJobs had finished.
            Task.WaitAll(FTaskList.ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "ZendeDor";
        }
    }

    /// <summary>
    /// Keys of one queue row, copied out of the DataRow so the task does not read the DataSet that
    /// the next poll refills and clears.
    /// </summary>
    class TriggerData
    {
        public int TriggerKeyBirthbase;
        public long TriggerKeyIdentifier;
        public int UserKeyBirthbase;
        public long UserKeyIdentifier;
        public int HOKeyBirthbase;
        public long HOKeyIdentifier;
        public int RequestID;
    }
}
