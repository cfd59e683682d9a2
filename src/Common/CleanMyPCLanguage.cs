/*
 * Loads the texts of every language once, from an XML resource embedded in the assembly, into a
 * table keyed by language name and then by text id. GetString looks up an id in the language of
 * the current user settings. It falls back to English when that language or that id is missing.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace CleanMyPC.Common
{
    /// <summary>
    /// The ids of the texts in Resources/Strings.xml.
    /// </summary>
    public enum ds
    {
        lang_start_recycle_monitor,
        lang_stop_recycle_monitor,
        lang_recycle_watcher_for,
        lang_recycle_watcher_for_failed,
        lang_watchers_started,
        lang_watchers_stopped,
        lang_recycle_monitor_size,
        lang_disabling_watcher,
        lang_catched_new_autorun,
        lang_catched_new_autorun_details
    }

    /// <summary>
    /// The texts of the service in the user's interface language, with English as the fallback.
    /// </summary>
    public class CleanMyPCLanguage
    {
        private const string FallbackLanguage = "English";

        public static readonly CleanMyPCLanguage Instance = new CleanMyPCLanguage();

        /// <summary>
        /// Language name, then text id, to text. A later language element or string with the same
        /// name or id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        private CleanMyPCLanguage()
        {
            using (var stream = typeof(CleanMyPCLanguage).Assembly.GetManifestResourceStream("CleanMyPCService.Resources.Strings.xml"))
            {
                foreach (XElement language in XDocument.Load(stream).Root.Elements("language"))
                {
                    var strings = new Dictionary<string, string>();
                    foreach (XElement text in language.Elements("string"))
                        strings[(string)text.Attribute("id")] = text.Value;
                    languages[(string)language.Attribute("name")] = strings;
                }
            }
        }

        public string GetString(ds id)
        {
            string text;
            Dictionary<string, string> strings;
            // Ids are the enum member names, so ds.lang_watchers_started looks up
            // "lang_watchers_started". A null InterfaceLanguage reads English, and an id absent
            // from English too throws KeyNotFoundException below.
            if (languages.TryGetValue(UserSettings.Current.InterfaceLanguage ?? FallbackLanguage, out strings) && strings.TryGetValue(id.ToString(), out text))
                return text;
            return languages[FallbackLanguage][id.ToString()];
        }
    }
}
