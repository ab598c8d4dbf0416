/*
 * Holds the shared names and paths. Every folder property is recomputed on each read from
 * CommonDataFolderPath, so setting TA_COMMON_DATA_FOLDER while running redirects all of them, logs
 * and settings included. It also holds one mutex that callers take and release around file access.
 */
using System;
using System.IO;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Names and folders shared by the library. Every folder lies under the common data folder:
    /// CommonApplicationData/ApplicationName, or the folder named by the TA_COMMON_DATA_FOLDER
    /// environment variable when it is set (tests and the example use a temp folder).
    /// </summary>
    public static class TouchpointAnalyticsClientConstants
    {
        public const string ApplicationName = "TouchpointAnalyticsClient";
        public const string AwsRegion_UsWest2 = "us-west-2";
        public const string DefaultPayloadMRU = "Payload";
        public const string CompressPayloadMRU = "CompressPayload";

        /// <summary>
        /// The mutex is unnamed, so it orders threads of this process only. The thread that took it
        /// must release it, and that thread may take it again without blocking.
        /// </summary>
        private static readonly Mutex WindowsRunningAppsFileIOMutex = new Mutex(false);

        public static string CommonDataFolderPath
        {
            get
            {
                var overridden = Environment.GetEnvironmentVariable("TA_COMMON_DATA_FOLDER");
                // A value of only whitespace counts as unset.
                return string.IsNullOrWhiteSpace(overridden)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationName)
                    : overridden;
            }
        }

        public static string LogsFolder { get { return Path.Combine(CommonDataFolderPath, "Logs"); } }
        public static string HistoryFolder { get { return Path.Combine(CommonDataFolderPath, "History"); } }
        /// <summary>
        /// Nested two levels deep, as History/Monitors under the common data folder.
        /// </summary>
        public static string MONITOR_HISTORY_FOLDER { get { return Path.Combine(HistoryFolder, "Monitors"); } }
        public static string MRUFolderPath { get { return Path.Combine(CommonDataFolderPath, "MRU"); } }
        public static string ProviderStateFolder { get { return Path.Combine(CommonDataFolderPath, "ProviderState"); } }
        public static string TransferInterfaceFolder { get { return Path.Combine(CommonDataFolderPath, "Transfer Interface"); } }

        public static void GetWindowsRunningAppsFileIOMutex()
        {
            // Waits with no timeout until the mutex is free.
            WindowsRunningAppsFileIOMutex.WaitOne();
        }

        public static void ReleaseWindowsRunningAppsFileIOMutex()
        {
            // Throws if the calling thread does not hold the mutex.
            WindowsRunningAppsFileIOMutex.ReleaseMutex();
        }
    }
}
