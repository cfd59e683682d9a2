/*
 * Runs as a Windows service that hosts several WCF endpoints, USB and recycle-bin detection,
 * reminder watchers and a clock-change listener. The static constructor builds one
 * WCFHostParameters object per endpoint. OnStart applies a pending patch and a pending settings
 * file, starts each endpoint on its own background thread, then starts the detectors, the
 * reminders and an event-log subscription. OnCustomCommand lets a controller reload settings,
 * retune the recycle detector, start one endpoint and wait for it, or turn reminder flags off.
 * Clock shifts read from the event logs add up in UserSettings.CMPTimeDelta, and settings reloads
 * take SettingsChangingLockObj.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Threading;
using CleanMyPC.Common;
using System.IO;
using CleanMyPCService.ReminderWatchers;
using Common;
using Common.Wcf;
using CleanMyPCService.WCFServices.Logging;
using CleanMyPCService.WCFServices.CmpDataFiles;
using CleanMyPCService.WCFServices.SecureErase;
using CleanMyPCService.WCFServices.Activation;
using CleanMyPCService.WCFServices.TrashMonitor;
using System.Reflection;
using CleanMyPC.Data;
using System.Web;
using CleanMyPC.Patching;

namespace CleanMyPCService
{
    public partial class CleanMyPCService : ServiceBase
    {
        /// <summary>
        /// Both flags start true, and this class only ever sets them to false, from
        /// OnCustomCommand.
        /// </summary>
        public static bool EnableBrowserReminder = true;
        public static bool EnableAutorunReminder = true;

        private static readonly Version ver = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Counts OnStart entries, including the re-entries made from its catch block. From the
        /// tenth entry on, OnStart returns at once.
        /// </summary>
        private static byte attemptsCount = 0;

		/// <summary>
		/// Endpoint parameters filled in by the static constructor. Each is started by its StartWcf
		/// method and closed in OnStop.
		/// </summary>
		private static WCFHostParameters cmpDataFilesServiceParams = null;
		/// <summary>
		/// Exposes the trash monitor parameters to other code. A replacement object set here is the
		/// one OnStop closes.
		/// </summary>
		public static WCFHostParameters TrashMonitorServiceParams { get { return trashMonitorServiceParams; } set { trashMonitorServiceParams = value; } }
        private static WCFHostParameters trashMonitorServiceParams = null;
		private static WCFHostParameters loggingServiceParams = null;
        private static WCFHostParameters secureEraseStarterServiceParams = null;
        private static WCFHostParameters activationServiceParams = null;
        /// <summary>
        /// Built in the static constructor, so it already exists when OnStart, OnSessionChange and
        /// OnActivated use it.
        /// </summary>
        private static ReminderWatchersController remindersController = null;
        /// <summary>
        /// Holds the System log on newer systems or the Security log on older ones, chosen in
        /// OnStart.
        /// </summary>
        private static EventLog systemEventsLog = null;
        private static Dispatcher logDispatcher = null;
        /// <summary>
        /// Serializes Log's file appends across the WCF, logon and event-log threads.
        /// </summary>
        private static object dispatcherLock = new object();
        /// <summary>
        /// Stays null until OnStart reaches the detector setup. OnCustomCommand calls it inside a
        /// try, so a command that arrives earlier only logs the exception.
        /// </summary>
        private static RecycleDetector recycleDetector = null;

        /// <summary>
        /// The assembly folder, worked out once. Log writes its file here whatever the current
        /// directory is.
        /// </summary>
        private static string servicePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Runs before the class is first used, including Program.Main's first Log call, so every
        /// parameter object is ready before OnStart. Only the activation endpoint gets a prebuilt
        /// singleton instance. Its Activated event is wired to OnActivated, so an activation
        /// through that endpoint reloads settings and resets the reminders.
        /// </summary>
        static CleanMyPCService()
        {
			loggingServiceParams = WCFHostParameters.GetDefaultHostParameters(WCFServiceName.Logging);
			loggingServiceParams.ContractType = typeof(ILoggingService);
			loggingServiceParams.ServiceType = typeof(LoggingService);

			cmpDataFilesServiceParams = WCFHostParameters.GetDefaultHostParameters(WCFServiceName.CmpDataFiles);
			cmpDataFilesServiceParams.ContractType = typeof(ICmpDataFilesService);
			cmpDataFilesServiceParams.ServiceType = typeof(CmpDataFilesService);

			trashMonitorServiceParams = WCFHostParameters.GetDefaultHostParameters(WCFServiceName.TrashMonitor);
			trashMonitorServiceParams.ContractType = typeof(ITrashMonitorNTService);
			trashMonitorServiceParams.ServiceType = typeof(TrashMonitorNTService);

            secureEraseStarterServiceParams = WCFHostParameters.GetDefaultHostParameters(WCFServiceName.SecureEraseDropAgent);
            secureEraseStarterServiceParams.ContractType = typeof(ISecureEraseStarterService);
            secureEraseStarterServiceParams.ServiceType = typeof(SecureEraseStarterService);

            activationServiceParams = WCFHostParameters.GetDefaultHostParameters(WCFServiceName.ActivationNT);
            activationServiceParams.ContractType = typeof(IActivationNTService);
            activationServiceParams.ServiceType = typeof(ActivationService);
            var activationService = new ActivationService();
            activationService.Activated += OnActivated;
            activationServiceParams.ServiceSingletonInstance = activationService;

            remindersController = new ReminderWatchersController();
        }

        public CleanMyPCService()
        {
            // InitializeComponent sets ServiceName, so the log records "CleanMyPCService".
            InitializeComponent();
            Log(this.ServiceName);
        }

        //Requires for change DT, when user's settings is changing
        private static readonly object settingsChangingLockObj = new object();
        /// <summary>
        /// The same object ReloadUserSettings locks on, so other code that changes settings can
        /// wait for a reload to finish.
        /// </summary>
        public static object SettingsChangingLockObj { get { return settingsChangingLockObj; } }

        /// <summary>
        /// Appends a time-stamped line to CleanMyPCService.log in the service folder.
        /// </summary>
        public static void Log(string msg)
        {
            lock (dispatcherLock)
            {
                try
                {
                    // The stamp looks like "2024-01-31 09:05:07.123 " before the message. Any
                    // failure while writing is swallowed, so Log does not throw to its callers.
                    File.AppendAllText(Path.Combine(servicePath, "CleanMyPCService.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + msg + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Handles System log entries: an Information entry with id 1 from Kernel-General, the
        /// clock change, with at least two strings is read as new time, old time, and the clock
        /// shift is added to any stored CMPTimeDelta. For example, new 10:05 and old 10:00 with a
        /// stored delta of 2 minutes gives 7 minutes.
        /// </summary>
        static private void systemEventsLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            if (e.Entry.EntryType == EventLogEntryType.Information)
                if (e.Entry.InstanceId == 1 && e.Entry.Source == "Microsoft-Windows-Kernel-General")
                    if (e.Entry.ReplacementStrings.Length >= 2)
                    {
                        DateTime newTimeValue;
                        if (DateTime.TryParse(e.Entry.ReplacementStrings[0], out newTimeValue))
                        {
                            DateTime oldTimeValue;
                            if (DateTime.TryParse(e.Entry.ReplacementStrings[1], out oldTimeValue))
                            {
                                // Setting the clock back gives a negative shift. For example, new
                                // 9:58 and old 10:00 give minus 2 minutes, which cancels a stored
                                // delta of 2 minutes to zero.
                                var delta = newTimeValue - oldTimeValue;
                                if (UserSettings.CMPTimeDelta != null)
                                    delta += UserSettings.CMPTimeDelta.Value;

                                // Written even when no delta was stored, so the first clock change
                                // creates the value.
                                UserSettings.CMPTimeDelta = delta;
                            }
                        }
                    }
        }

        /// <summary>
        /// Handles the Security log used on older systems: a SuccessAudit entry with id 520 and at
        /// least 12 strings. The old time is field 9 joined with field 8 by a space, and the new
        /// time is field 11 joined with field 10. The shift is added to CMPTimeDelta the same way
        /// as in the System log handler, and an unparsable string leaves it unchanged.
        /// </summary>
        static private void securityEventsLogXP_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            if (e.Entry.EntryType == EventLogEntryType.SuccessAudit)
                if (e.Entry.InstanceId == 520)
                    if (e.Entry.ReplacementStrings.Length >= 12)
                    {
                        var oldDateStr = e.Entry.ReplacementStrings[9] + " " + e.Entry.ReplacementStrings[8];
                        var newDateStr = e.Entry.ReplacementStrings[11] + " " + e.Entry.ReplacementStrings[10];

                        DateTime newTimeValue;
                        if (DateTime.TryParse(newDateStr, out newTimeValue))
                        {
                            DateTime oldTimeValue;
                            if (DateTime.TryParse(oldDateStr, out oldTimeValue))
                            {
                                var delta = newTimeValue - oldTimeValue;
                                if (UserSettings.CMPTimeDelta != null)
                                    delta += UserSettings.CMPTimeDelta.Value;

                                UserSettings.CMPTimeDelta = delta;
                            }
                        }
                    }
        }

        #region Service Althorytms
        protected override void OnStart(string[] args)
        {
            // Asks the service control manager for 60 more seconds, because the setup below can be
            // slow.
            RequestAdditionalTime(60 * 1000);
            // The count rises before the check, so the tenth entry, and any after it, returns
            // without doing anything.
            attemptsCount++;
            if (attemptsCount >= 10)
                return;
            Log("CNT ATTEMPTS = " + attemptsCount);
            // Makes relative paths resolve against the service folder rather than the working
            // directory a service starts with.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            try
            {
                Log("ENTERING v" + attemptsCount);

                // These flags are set before UserSettings is first read on the next line.
                XmlParser<UserSettings>.IsCommonProcess = true;
                XmlParser<UserSettings>.DontUseServiceForGettingFiles = true;
                XmlParser<UserLists>.IsCommonProcess = true;
                XmlParser<UserLists>.DontUseServiceForGettingFiles = true;

                Log("File exists=" + File.Exists(UserSettings.PathToSave));
                Patcher patcher = new Patcher();
                // A patch runs only when EnsureNeedPatch asks for it. If the extended info is
                // missing or is not a bool, firstStartSecureEraseDropAgent keeps its earlier
                // value.
                if (patcher.EnsureNeedPatch())
                {
                    var patchResult = patcher.DoPatch();
                    try
                    {
                        object firstStartSecureEraseDropAgentObj;
                        if (patcher.ExtendedInfo.TryGetValue(Patcher.xiFirstStartSecureEraseDropAgent, out firstStartSecureEraseDropAgentObj))
                        {
                            firstStartSecureEraseDropAgent = (bool)firstStartSecureEraseDropAgentObj;
                        }
                    }
                    catch { }
                }


                Log("DONTUSEFILE entered");
                XmlParser<UserSettings>.DontUseServiceForGettingFiles = true;
                // A run count of zero or less also sets the first-start flag, whatever the patcher
                // reported.
                if(UserSettings.Current.CountOfProgramRun <= 0)
                {
                    firstStartSecureEraseDropAgent = true;
                }
                // A pending temp base overwrites the main one and is then deleted. Each step has
                // its own catch, so neither step can stop OnStart.
                if (File.Exists(UserSettings.PathToTempXmlBase))
                {
                    try
                    {
                        File.Copy(UserSettings.PathToTempXmlBase, UserSettings.PathToXmlBase, true);
                    }
                    catch { }
                    try
                    {
                        File.Delete(UserSettings.PathToTempXmlBase);
                    }
                    catch { }
                }

                Log("Starting wcf");

                {
                    // Each endpoint starts on its own background thread, and OnStart does not wait
                    // for them. Background threads do not keep the process alive.
                    // StartWcfSecureEraseService reads firstStartSecureEraseDropAgent, which is
                    // final before these threads start.
                    Thread thr;
                    thr = new Thread(StartWcfCmpDataFilesService);
                    thr.IsBackground = true;
                    thr.Start();
                    thr = new Thread(StartWcfLoggingService);
                    thr.IsBackground = true;
                    thr.Start();
                    thr = new Thread(StartWcfTrashMonitorService);
                    thr.IsBackground = true;
                    thr.Start();
                    thr = new Thread(StartWcfSecureEraseService);
                    thr.IsBackground = true;
                    thr.Start();
                    thr = new Thread(StartWcfActivationService);
                    thr.IsBackground = true;
                    thr.Start();
                }


                // These start once the WCF threads are launched, not once the hosts are open.
                DriveDetector.StartUsbDetection();
                recycleDetector = new RecycleDetector();
                recycleDetector.StartTimer();

                remindersController.StartAll();

                // Newer systems watch the System log with the Kernel-General handler. Older ones
                // watch the Security log with the id 520 handler. EntryWritten fires only after
                // EnableRaisingEvents is set.
                if (SystemProfiler.OsVersion >= OsVersion.OsVersion_Vista)
                {

                    systemEventsLog = new EventLog("System");
                    systemEventsLog.EntryWritten += new EntryWrittenEventHandler(systemEventsLog_EntryWritten);
                    systemEventsLog.EnableRaisingEvents = true;
                }
                else
                {
                    systemEventsLog = new EventLog("Security");
                    systemEventsLog.EntryWritten += new EntryWrittenEventHandler(securityEventsLogXP_EntryWritten);
                    systemEventsLog.EnableRaisingEvents = true;
                }
            }
            catch (Exception exc)
            {
                // Logs the exception and runs OnStart again from the top, so the steps that
                // already ran are repeated. Each retry raises attemptsCount, so the retries end at
                // the tenth entry.
                Log(exc.ToString());
                OnStart(args);
            }
            Log("SERVICE STARTED v.???");
        }

        protected override void OnStop()
        {
            // Closes the endpoints in order. The secure erase host is closed before the drop agent
            // call, which gets -1 in the session position and the stop-for-all-users flag set.
            RequestAdditionalTime(60 * 1000);
            loggingServiceParams.Close();
            cmpDataFilesServiceParams.Close();
            trashMonitorServiceParams.Close();
            secureEraseStarterServiceParams.Close();
            bool stopForAllUsers = true;
            SecureEraseStarterService.StartOrStopEraseDropAgent(-1, false, stopForAllUsers);
            activationServiceParams.Close();
            remindersController.StopAll();

            if (systemEventsLog != null)
            {
                // Turns off event raising, so neither handler fires after the service stops.
                systemEventsLog.EnableRaisingEvents = false;
                systemEventsLog.EntryWritten -= new EntryWrittenEventHandler(systemEventsLog_EntryWritten);
            }
        }

        protected override void OnCustomCommand(int command)
        {
            // The command is compared with CmpSystemResetCommands values in separate if
            // statements. A value that matches none of them only writes the two log lines.
            Log("OnCustomLog command = " + command);
            if (command == (int)CmpSystemResetCommands.ReloadSettings)
            {
                ReloadUserSettings();
            }

            // The range is inclusive, and the raw command value goes to SetInterval. Any
            // exception, such as a null detector before OnStart has run, is logged.
            if ((command >= (int)CmpSystemResetCommands.ChangeRecycleDetectorToEach10Min) &&
                (command <= (int)CmpSystemResetCommands.ChangeRecycleDetectorToEach1Hour))
            {
                try
                {
                    recycleDetector.SetInterval(command);
                }
                catch (Exception exc)
                {
                    Log(exc.ToString());
                }
            }

            if (command == (int)CmpSystemResetCommands.StartCmpDataFilesService)
            {
                Thread thr;
                thr = new Thread(StartWcfCmpDataFilesService);
                thr.IsBackground = true;
                thr.Start();
                // Unlike OnStart, this joins the thread, so the command returns only after the
                // endpoint's Start call is done.
                thr.Join();
            }

            if (command == (int)CmpSystemResetCommands.StartLoggingService)
            {
                Thread thr;
                thr = new Thread(StartWcfLoggingService);
                thr.IsBackground = true;
                thr.Start();
                thr.Join();
            }

            if (command == (int)CmpSystemResetCommands.StartTrashMonitorService)
            {
                Thread thr;
                thr = new Thread(StartWcfTrashMonitorService);
                thr.IsBackground = true;
                thr.Start();
                thr.Join();
            }

            if (command == (int)CmpSystemResetCommands.StartSecureEraseService)
            {
                Thread thr;
                thr = new Thread(StartWcfSecureEraseService);
                thr.IsBackground = true;
                thr.Start();
                thr.Join();
            }

            if (command == (int)CmpSystemResetCommands.StartActivationService)
            {
                Thread thr;
                thr = new Thread(StartWcfActivationService);
                thr.IsBackground = true;
                thr.Start();
                thr.Join();
            }

            // These only clear the public flags. Nothing in this class sets them back to true.
            if (command == (int)CmpSystemResetCommands.DisableBrowserReminder)
            {
                EnableBrowserReminder = false;
            }

            if (command == (int)CmpSystemResetCommands.DisableAutorunReminder)
            {
                EnableAutorunReminder = false;
            }
            Log("OnCustomCommand done");
        }


        /// <summary>
        /// Session events arrive because InitializeComponent sets CanHandleSessionChangeEvent. A
        /// logon is handled on a background thread so the callback returns quickly. That thread
        /// waits about five seconds in ten sleeps of 500 ms, restarts popup firing, and then calls
        /// the drop agent for that session with firstStartSecureEraseDropAgent. A logoff only marks
        /// that session's agent as stopped.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
            Log("Session changed, reason: " + changeDescription.Reason + " " + changeDescription.SessionId);
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                ThreadStart logonHandler = () =>
                {
                    for (int i = 0; i < 10; i++)
                    {
                        Thread.Sleep(500);

                        var procList = Process.GetProcessesByName("CleanMyPC");
                        bool procFound = false;
                        foreach (var proc in procList)
                        {
                            if (proc.SessionId == changeDescription.SessionId)
                            {
                                procFound = true;
                                break;
                            }
                        }
                    }
                    // Checked because the controller is static, although the static constructor
                    // always assigns it.
                    if (remindersController != null)
                        remindersController.ChangeForLogon();
                    Log("LOGON");
                    SecureEraseStarterService.StartOrStopEraseDropAgent(changeDescription.SessionId, firstStartSecureEraseDropAgent, false);
                };

                var t = new Thread(logonHandler);
                t.IsBackground = true;
                t.Start();
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                SecureEraseStarterService.MarkEraseDropAgentAsStoped(changeDescription.SessionId);
            }
        }

        /// <summary>
        /// Runs under the settings lock after a 500 ms pause. It clears UserSettings.Current and
        /// reads it again, then updates recycle monitoring. Example: if the language changed from
        /// en to de and the drop agent is enabled, the agent is called once with the setting forced
        /// false and then again with it restored to true. Exceptions are logged, not thrown.
        /// </summary>
        internal static void ReloadUserSettings()
        {
            try
            {
                string prevInterfaceLanguage;

                lock (settingsChangingLockObj)
                {
                    System.Threading.Thread.Sleep(500);

                    prevInterfaceLanguage = UserSettings.Current.InterfaceLanguage;

                    UserSettings.Current = null;
                    // A monitor size of zero or less turns recycle monitoring off.
                    CleanMyPCWatcher.DoRecycleMonitoring = (UserSettings.Current.AdvancedRecycleMonitorSize > 0);
                    CleanMyPCWatcher.UpdateState();
                    if (prevInterfaceLanguage != UserSettings.Current.InterfaceLanguage)
                    {
                        if (UserSettings.Current.EnableSecureEraseDropAgent)
                        {
                            // The finally block puts the setting back even if the call throws, so
                            // the unconditional call below sees the user's real value.
                            UserSettings.Current.EnableSecureEraseDropAgent = false;
                            try
                            {
                                SecureEraseStarterService.StartOrStopEraseDropAgent(-1, false, false);
                            }
                            finally
                            {
                                UserSettings.Current.EnableSecureEraseDropAgent = true;
                            }
                        }
                    }
                    SecureEraseStarterService.StartOrStopEraseDropAgent(-1, false, false);
                }
            }
            catch (Exception exc)
            {
                Log(exc.ToString());
            }
        }

        /// <summary>
        /// Raised by the ActivationService singleton. Exceptions from the reminder calls are
        /// swallowed, so they never reach the activation call.
        /// </summary>
        private static void OnActivated()
        {
            try
            {
                ReloadUserSettings();
                remindersController.ChangeForActivated();
                remindersController.ClosePopupWindows();
            }
            catch { }
        }

        internal static void StartWcfCmpDataFilesService()
        {
			cmpDataFilesServiceParams.Start();
		}

		internal static void StartWcfLoggingService()
		{
			loggingServiceParams.Start();
		}

		internal static void StartWcfTrashMonitorService()
		{
			trashMonitorServiceParams.Start();
		}

        /// <summary>
        /// Set in OnStart before the WCF threads start, and read again by each logon handler.
        /// </summary>
        static bool firstStartSecureEraseDropAgent = false;
        /// <summary>
        /// Used both at startup and by the StartSecureEraseService command. The first-start flag is
        /// passed as the in-GUI-shell argument, with -1 in the session position.
        /// </summary>
        internal static void StartWcfSecureEraseService()
        {
            secureEraseStarterServiceParams.Start();
            var inGuiShell = firstStartSecureEraseDropAgent;
            SecureEraseStarterService.StartOrStopEraseDropAgent(-1, inGuiShell, false);
        }

        internal static void StartWcfActivationService()
        {
            activationServiceParams.Start();
        }
        #endregion
    }
}
