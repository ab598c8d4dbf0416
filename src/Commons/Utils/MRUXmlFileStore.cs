/*
 * Keeps a list of items as XML in one file. Save overwrites the file whole, and Load reads it
 * back, giving an empty list when the file is missing or its content does not deserialize.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>The most recently successful items, newest first, kept as XML in one file.</summary>
    public class MRUXmlFileStore<T>
    {
        private readonly string _path;

        public MRUXmlFileStore(string path)
        {
            _path = path;
        }

        public List<T> Load()
        {
            try
            {
                using (var stream = File.OpenRead(_path))
                {
                    return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream);
                }
            }
            catch (IOException)
            {
                // FileNotFoundException and DirectoryNotFoundException are IOExceptions, so a
                // store that was never saved loads as empty.
                return new List<T>();
            }
            catch (System.InvalidOperationException)
            {
                // XmlSerializer reports malformed or mismatched content as
                // InvalidOperationException. Such a file also loads as empty and is overwritten on
                // the next Save.
                return new List<T>();
            }
        }

        public void Save(List<T> items)
        {
            // Creates the parent folder first so that the first Save succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var stream = File.Create(_path))
            {
                new XmlSerializer(typeof(List<T>)).Serialize(stream, items);
            }
        }
    }
}
