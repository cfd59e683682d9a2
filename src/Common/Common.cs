namespace Common
{
    public delegate void Action();

    public delegate void CleanFinishedAction(long cleanedSize, bool somethingBig, bool somethingSmall);

    /// <summary>
    /// A reference that holds a value, so that a callback can change what its caller sees.
    /// </summary>
    public class Boxed<T>
    {
        public Boxed(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    /// <summary>
    /// The custom commands the service takes from the SCM; 128 to 255 is the range for them.
    /// </summary>
    public enum CmpSystemResetCommands
    {
        ReloadSettings = 128,
        ChangeRecycleDetectorToEach10Min,
        ChangeRecycleDetectorToEach20Min,
        ChangeRecycleDetectorToEach30Min,
        ChangeRecycleDetectorToEach40Min,
        ChangeRecycleDetectorToEach50Min,
        ChangeRecycleDetectorToEach1Hour,
        StartCmpDataFilesService,
        StartLoggingService,
        StartTrashMonitorService,
        StartSecureEraseService,
        StartActivationService,
        DisableBrowserReminder,
        DisableAutorunReminder
    }

    /// <summary>
    /// The tag and the reminder names of ReminderSystem's command line; a watcher appends its
    /// details to a name.
    /// </summary>
    public static class ReminderSecondStageCommandLineParser
    {
        public const string ReminderNameTag = "ReminderName";
        public const string ReminderNameBrowser = "Browser";
        public const string ReminderNameCmpDeleted = "CmpDeleted";
        public const string ReminderNameCleanedUp = "CleanedUp";
        public const string ReminderNameRegistry = "Registry";
        public const string ReminderNameRegularClean = "RegularClean";
        public const string ReminderNameGeneral = "General";
        public const string ReminderNameUsb = "Usb";
    }

    public static class Win32API
    {
        /// <summary>
        /// The user of the session; Mono here has one session, the one this process runs in.
        /// </summary>
        public static string GetLoggedInUserName()
        {
            return System.Environment.UserName;
        }
    }
}
