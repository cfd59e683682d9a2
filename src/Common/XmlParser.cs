using System.IO;
using System.Xml.Serialization;

namespace CleanMyPC.Data
{
    /// <summary>
    /// Loads and saves a T as XML.
    /// </summary>
    public static class XmlParser<T> where T : class
    {
        /// <summary>
        /// Set in the service, the process that serves the data files to the others: it reads
        /// them from disk itself.
        /// </summary>
        public static bool IsCommonProcess;
        public static bool DontUseServiceForGettingFiles;

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(T));

        /// <summary>
        /// The T in the file, or null when there is no such file.
        /// </summary>
        public static T Load(string path)
        {
            if (!File.Exists(path))
                return null;
            using (var stream = File.OpenRead(path))
                return (T)serializer.Deserialize(stream);
        }

        public static void Save(string path, T value)
        {
            using (var stream = File.Create(path))
                serializer.Serialize(stream, value);
        }
    }

    /// <summary>
    /// The user's lists.
    /// </summary>
    public class UserLists
    {
    }
}
