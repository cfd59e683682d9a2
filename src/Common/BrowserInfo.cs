/*
 * Maps each browser of KnownBrowsers to the name its process runs under, through one static table.
 * GetInfo builds an object for one browser, and GetAllKnownInfos builds one object for each table
 * entry.
 */
using System.Collections.Generic;

namespace Common.Helpers
{
    public enum KnownBrowsers
    {
        InternetExplorer,
        Firefox,
        Chrome,
        Opera,
        Safari
    }

    /// <summary>
    /// A known browser and the name its process runs under.
    /// </summary>
    public class BrowserInfo
    {
        private static readonly Dictionary<KnownBrowsers, string> processNames = new Dictionary<KnownBrowsers, string>
        {
            { KnownBrowsers.InternetExplorer, "iexplore" },
            { KnownBrowsers.Firefox, "firefox" },
            { KnownBrowsers.Chrome, "chrome" },
            { KnownBrowsers.Opera, "opera" },
            { KnownBrowsers.Safari, "safari" }
        };

        public KnownBrowsers KnownBrowser { get; private set; }
        public string ProcessName { get; private set; }

        public static BrowserInfo GetInfo(KnownBrowsers browser)
        {
            // An enum value that has no entry in processNames throws KeyNotFoundException here;
            // each of the five current members has one.
            return new BrowserInfo { KnownBrowser = browser, ProcessName = processNames[browser] };
        }

        /// <summary>
        /// Each call returns a new list of new objects, so a caller may change it without affecting
        /// others.
        /// </summary>
        public static List<BrowserInfo> GetAllKnownInfos()
        {
            List<BrowserInfo> infos = new List<BrowserInfo>();
            foreach (KnownBrowsers browser in processNames.Keys)
                infos.Add(GetInfo(browser));
            return infos;
        }
    }
}
