using System.Collections.Generic;
using System.IO;

namespace CleanMyPC.Patching
{
    /// <summary>
    /// Brings the data files to this build: run once after each install or update.
    /// </summary>
    public class Patcher
    {
        public const string xiFirstStartSecureEraseDropAgent = "FirstStartSecureEraseDropAgent";
        private const string PatchedVersionFile = "PatchedVersion.txt";

        private readonly string version = typeof(Patcher).Assembly.GetName().Version.ToString();

        public Dictionary<string, object> ExtendedInfo { get; } = new Dictionary<string, object>();

        /// <summary>
        /// True when the data was last patched to another version than this build's.
        /// </summary>
        public bool EnsureNeedPatch()
        {
            return !File.Exists(PatchedVersionFile) || File.ReadAllText(PatchedVersionFile).Trim() != version;
        }

        /// <summary>
        /// Records this build's version; the first start after it opens the drop agent in the GUI shell.
        /// </summary>
        public bool DoPatch()
        {
            try
            {
                File.WriteAllText(PatchedVersionFile, version);
                ExtendedInfo[xiFirstStartSecureEraseDropAgent] = true;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
