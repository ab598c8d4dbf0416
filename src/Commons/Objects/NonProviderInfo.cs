using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Data files written by other parts of the client (monitors, app run time) that the runner
    /// picks up: a file name pattern in a folder, and the mutex that guards them, if any.
    /// </summary>
    public class NonProviderInfo
    {
        public string FileName { get; set; }

        public string FolderPath { get; set; }

        public bool FileEncrypted { get; set; }

        public MutexFunction SetMutexFunction { get; set; }

        public MutexFunction ReleaseMutexFunction { get; set; }

        public void SetMutex()
        {
            SetMutexFunction?.Invoke();
        }

        public void ReleaseMutex()
        {
            ReleaseMutexFunction?.Invoke();
        }

        public IEnumerable<string> GetFiles()
        {
            return Directory.Exists(FolderPath) ? Directory.GetFiles(FolderPath, FileName) : null;
        }
    }
}
