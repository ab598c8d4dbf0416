using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class FileSystemUtils
    {
        /// <summary>Bytes held by the folder and its subfolders; 0 for a missing folder.</summary>
        public static long FolderSize(DirectoryInfo folder)
        {
            return folder.Exists ? folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) : 0;
        }

        /// <summary>The first line of the file, read while others may still write it.</summary>
        public static string ReadLine(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadLine();
            }
        }
    }
}
