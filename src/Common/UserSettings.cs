using System;
using System.Collections.Generic;
using CleanMyPC.Data;

namespace CleanMyPC.Common
{
    /// <summary>
    /// The user's settings, kept in the XML file PathToSave of the service folder.
    /// </summary>
    public class UserSettings
    {
        public const string PathToSave = "UserSettings.xml";
        public const string PathToXmlBase = "XmlBase.xml";
        public const string PathToTempXmlBase = "XmlBase.tmp.xml";
        public const string PathToXmlAutorun = "Autorun.xml";

        private static readonly object currentLock = new object();
        private static UserSettings current;

        /// <summary>
        /// Loaded from PathToSave on the first read after it was set to null; a missing file gives
        /// the defaults.
        /// </summary>
        public static UserSettings Current
        {
            get
            {
                lock (currentLock)
                {
                    if (current == null)
                        current = XmlParser<UserSettings>.Load(PathToSave) ?? new UserSettings();
                    return current;
                }
            }
            set
            {
                lock (currentLock)
                    current = value;
            }
        }

        /// <summary>
        /// The shift of the system clock, kept in the settings file; setting it saves the file.
        /// </summary>
        public static TimeSpan? CMPTimeDelta
        {
            get
            {
                long? ticks = Current.TimeDeltaTicks;
                return ticks.HasValue ? TimeSpan.FromTicks(ticks.Value) : (TimeSpan?)null;
            }
            set
            {
                lock (currentLock)
                {
                    Current.TimeDeltaTicks = value.HasValue ? value.Value.Ticks : (long?)null;
                    XmlParser<UserSettings>.Save(PathToSave, Current);
                }
            }
        }

        public long? TimeDeltaTicks { get; set; }
        public int CountOfProgramRun { get; set; }
        public string InterfaceLanguage { get; set; } = "English";
        /// <summary>
        /// The recycle bin size in bytes above which the user is told; 0 turns monitoring off.
        /// </summary>
        public long AdvancedRecycleMonitorSize { get; set; }
        public bool EnableSecureEraseDropAgent { get; set; }
        public DateTime LastScanDate { get; set; }
        public ScanStatistics LastTimeScanned { get; set; } = new ScanStatistics();
    }

    /// <summary>
    /// One user's last scan.
    /// </summary>
    public class ScanStatistic
    {
        public string UserName { get; set; }
        /// <summary>
        /// Bytes found to clean.
        /// </summary>
        public long FoundSize { get; set; }

        public override string ToString()
        {
            return UserName + ": " + FoundSize;
        }
    }

    public class ScanStatistics : List<ScanStatistic>
    {
        public ScanStatistic FindByName(string userName)
        {
            return Find(statistic => statistic.UserName == userName);
        }
    }
}
