using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Guards the settings files across a change: BeginTransaction keeps a copy of each beside it
    /// (".bak"), Commit drops the copies. A change cut off before Commit leaves the previous version.
    /// </summary>
    public sealed class FileVersioning
    {
        public static FileVersioning Instance { get; } = new FileVersioning();

        private static IEnumerable<string> GuardedFiles
        {
            get
            {
                yield return BaseTouchpointAnalyticsClientPropertiesIni.IniFilePath;
                yield return Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, TaConfigurationFile.FileName);
            }
        }

        public void BeginTransaction()
        {
            foreach (var file in GuardedFiles)
            {
                if (File.Exists(file))
                {
                    File.Copy(file, file + ".bak", true);
                }
            }
        }

        public void Commit()
        {
            foreach (var file in GuardedFiles)
            {
                File.Delete(file + ".bak");
            }
        }
    }
}
