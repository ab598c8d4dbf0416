/*
 * Runs the loaded providers in one collection pass and gathers their data classes through a nested
 * collector that batches JSON tokens into encrypted files. Run builds the unit record and sorts
 * providers into groups by name. It runs the groups in a fixed order, each provider on its own
 * background thread with a per-group time limit. It then adds a status record, monitor data
 * classes and tokens read from leftover JSON files before flushing. All provider threads share the
 * collector, which numbers instances per data class type, tracks bytes per provider and hands
 * batches to serializing threads that write files and append history. Run returns the written
 * files after every serializing thread has been joined.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Extension;
using IXVEVO.TouchpointAnalyticsClient.API.History;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Meta;
using IXVEVO.TouchpointAnalyticsClient.API.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.API.Performance;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2;
using System.Collections;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Holds the state of a collection run: the unit, the collector and the per-provider result
    /// lines. Each Run call replaces _unit and _collector.
    /// </summary>
    public class ProviderRunner
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderRunner));
        /// <summary>
        /// Wrapper that mirrors selected messages to the Windows event log, separate from the plain
        /// log in LOG.
        /// </summary>
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(ProviderRunner));
        /// <summary>
        /// Supplies the provider list; LoadProviders is called once at the start of each Run.
        /// </summary>
        private readonly IProviderLoader _providerLoader;
        /// <summary>
        /// Created once in the constructor and reused for every provider; it is consulted before a
        /// provider thread starts, and only when its Enable flag is set.
        /// </summary>
        private readonly ThrottleCoreHandler _coreThrottleHandler;
        private static readonly string HISTORY_FORMAT = TouchpointAnalyticsClientConstants.HistoryFolder + "\\{1}.json";
        /// <summary>
        /// Set by Run before the collector exists; serializing threads read it through
        /// _runner._unit and place it in the header of every file they write.
        /// </summary>
        private Unit _unit;

        private DataClassCollector _collector;

        /// <summary>
        /// Optional hook; when set, Transform runs on the unit right after BuildUnit and before any
        /// provider starts, so every file from that run carries the transformed unit.
        /// </summary>
        public IUnitTransformer UnitTransformer { private get; set; }

        private int _maxConcurrentProviders = 1;
        public int MaxConcurrentProviders
        {
            get
            {
                return _maxConcurrentProviders;
            }

            set
            {
                _maxConcurrentProviders = value;
            }
        }

        /// <summary>
        /// Default is 10485760 bytes; Run passes the current value to the collector and the Status
        /// and Unit history files use it, so it must be set before Run.
        /// </summary>
        private int _maxHistoryFileSize = 10485760;
        public int MaxHistoryFileSize
        {
            get
            {
                return _maxHistoryFileSize;
            }

            set
            {
                LOG.DebugFormat("Setting MaxHistoryFileSize to {0}", value);
                _maxHistoryFileSize = value;
            }
        }

        #region Providrs info
        /// <summary>
        /// Provider threads append summary lines here under a lock; Run joins them into the message
        /// logged after all groups finish.
        /// </summary>
        private readonly List<string> _providerResult = new List<string>();
        /// <summary>
        /// Run checks provider names against these lists case-insensitively in the order
        /// most-resource, resource, events, GPU, so a name found in more than one list lands in the
        /// first matching group.
        /// </summary>
        private readonly string[] _gpuIntensiveProviders = { "Thermal", "GraphicsCard", "GraphicsSettings" };
        private readonly string[] _resourceIntensiveProviders = { "Battery" };
        private readonly string[] _mostResourceIntensiveProviders =
        {
            "WindowsProcesses",
            "StorageUsage",
            "InstalledApplications",
            "HPBios",
            "WindowsUpdates",
        };
        /// <summary>
        /// Providers in this list run in the last group, each with a 15-minute limit.
        /// </summary>
        private readonly string[] _windowsEventsProvider = {
            "SystemStateMonitor", "WindowsDefender", "NetworkError", "PowerProfile", "AppPowerConsumption", "SystemSleepDiagnostics", "WindowsEvents"
        };

        /// <summary>
        /// Each entry pairs a file name pattern with a folder; every matching file is read once per
        /// run, parsed into tokens and deleted. The two runtime entries also carry functions that
        /// take and release a shared file-IO mutex around the read.
        /// </summary>
        private static List<NonProviderInfo> NonProvidersInfo = new List<NonProviderInfo>
        {
            new NonProviderInfo{FileName = "MonitorGroup_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
            new NonProviderInfo{FileName = "SystemMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
            new NonProviderInfo{FileName = "ThermalMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
            new NonProviderInfo{FileName = "GraphicsMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
            new NonProviderInfo{FileName = "WindowsProcessMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
            new NonProviderInfo{FileName = "NetworkMonitor_*.json", FolderPath = TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER},
            new NonProviderInfo {FileName="WindowsRunTime.json", FolderPath = TouchpointAnalyticsClientConstants.HistoryFolder, SetMutexFunction = TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex, ReleaseMutexFunction = TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex },
            new NonProviderInfo {FileName="WindowsAppRunTime.json", FolderPath = TouchpointAnalyticsClientConstants.HistoryFolder, SetMutexFunction = TouchpointAnalyticsClientConstants.GetWindowsRunningAppsFileIOMutex, ReleaseMutexFunction = TouchpointAnalyticsClientConstants.ReleaseWindowsRunningAppsFileIOMutex }
        };
        #endregion


        /// <summary>
        /// The loader is kept for Run; the throttle handler is built here so its state persists
        /// across all groups of a run.
        /// </summary>
        public ProviderRunner(IProviderLoader customProviderLoader)
        {
            _providerLoader = customProviderLoader;
            _coreThrottleHandler = new ThrottleCoreHandler();
        }

        public List<FileInfo> Run()
        {
            // The unit is built first because the collector's serializing threads embed _unit in
            // every file, and the first split can happen while providers are still running.
            _unit = BuildUnit();
            if (UnitTransformer != null)
            {
                UnitTransformer.Transform(_unit);
            }

            // A new collector per run, so type counters, pending tokens and the serialized file
            // list start empty.
            _collector = new DataClassCollector(this, MaxHistoryFileSize);
            // The state folder must exist before any provider's state file path is resolved.
            new DirectoryInfo(TouchpointAnalyticsClientConstants.ProviderStateFolder).Create();

            List<Provider> providers = _providerLoader.LoadProviders();
            List<Provider> gpuIntensiveProviderList = new List<Provider>();
            List<Provider> mostResourceIntensiveProviderList = new List<Provider>();
            List<Provider> intensiveProviderList = new List<Provider>();
            List<Provider> providerList = new List<Provider>();
            List<Provider> eventIntensiveProviderList = new List<Provider>();
            // The start time and the performance counter cover only the provider groups; the
            // monitor and non-provider collection below falls outside the measured span.
            DateTime startTime = DateTime.UtcNow;
            var performanceCounter = new ProcessPerformanceCounter();
            performanceCounter.Start();

            // Logging scheduled tasks running.
            GetScheduledProvidersName(providers);

            // Sorting example: a provider named "battery" matches "Battery" under
            // OrdinalIgnoreCase and goes to the 5-minute group, while an unlisted name falls
            // through to providerList.
            providers.ForEach(provider =>
            {
                if (_mostResourceIntensiveProviders.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
                    mostResourceIntensiveProviderList.Add(provider);
                else if (_resourceIntensiveProviders.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
                    intensiveProviderList.Add(provider);
                else if (_windowsEventsProvider.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
                    eventIntensiveProviderList.Add(provider);
                else if (_gpuIntensiveProviders.Contains(provider.Name, StringComparer.OrdinalIgnoreCase))
                    gpuIntensiveProviderList.Add(provider);
                else
                    providerList.Add(provider);
            });

            // Group order is GPU (3 minutes), then the GPU process cleanup, general (3 minutes),
            // Battery (5 minutes), heavy (1 hour) and event-based (15 minutes); each limit applies
            // to every provider separately, since ProcessProviders joins each thread with
            // waitTime.
            ProcessProviders(gpuIntensiveProviderList, TimeSpan.FromMinutes(3));
            // Runs between the GPU group and the rest, and only acts when the handler's
            // KillGpuProcess flag is set.
            KillGPUInfoProcess();
            ProcessProviders(providerList, TimeSpan.FromMinutes(3));
            ProcessProviders(intensiveProviderList, TimeSpan.FromMinutes(5));
            ProcessProviders(mostResourceIntensiveProviderList, TimeSpan.FromHours(1));
            ProcessProviders(eventIntensiveProviderList, TimeSpan.FromMinutes(15));

            TimeSpan ellapsedTime = DateTime.UtcNow - startTime;
            performanceCounter.Stop();
            // CollectStatus adds the status token straight to DataClassesCollected, so it does not
            // raise TotalDataClasses and does not count toward the split threshold.
            CollectStatus(performanceCounter, providers.Count, ellapsedTime);

            // TotalDataClasses counts every Collect(JToken) call made so far, including the
            // per-provider ones, but not the status token.
            string executionInformation = string.Format("Providers finished running. {0} total new dataclasses:\n{1}", _collector.TotalDataClasses, string.Join("\n", _providerResult.ToArray()));
            LOG.Info(executionInformation);
            _logManager.LogWindowsEventInformation(executionInformation, WindowsEventCodes.WINDOWS_EVENT_GENERIC_INFO);

            LOG.Debug("Starting collection for monitor V2 data classes.");
            // Monitor tokens are passed with size 0, so Collect serializes each one to measure it;
            // they can still trigger a file split.
            List<MonitorDataClass> monitorV2DataClasses = GetMonitorV2DataClasses();
            foreach (MonitorDataClass monitorDataClass in monitorV2DataClasses)
            {
                _collector.Collect(DataClassUtils.GetJsonRepresentationFromDataClass(monitorDataClass), 0, true);
            }
            LOG.Debug($"Finished collecting data for monitor V2 data classes. {monitorV2DataClasses.Count} total new data classes.");

            LOG.Debug("Starting collection for non provider data classes.");
            // Tokens from the non-provider files go through the same path, after duplicates have
            // been removed.
            List<JToken> nonProviderDataClasses = GetNonProviderDataClassesToken();
            foreach (JToken nonProviderDataClass in nonProviderDataClasses)
            {
                _collector.Collect(nonProviderDataClass, 0, true);
            }
            LOG.Debug($"Finished collecting data for non provider data classes. {nonProviderDataClasses.Count} total new data classes.");

            // Flush writes whatever is still pending and waits for all serializing threads, so
            // SerializedFiles is complete when it is returned.
            _collector.Flush();
            return _collector.SerializedFiles;
        }

        #region Kill GPUInfo Process
        /// <summary>
        ///  Kill the TouchpointGpuInfo.exe
        /// </summary>
        private void KillGPUInfoProcess()
        {
            // A static flag on the handler decides whether any cleanup happens at all.
            if (GPUProcessInfoHandler.KillGpuProcess)
            {
                try
                {
                    GPUProcessInfoHandler gpuProcessInfoHandler = new GPUProcessInfoHandler();
                    LOG.Info("Graphics model found for killing of TouchpointGpuInfo process.");
                    LOG.Info("Killing TouchpointGpuInfo process.");
                    gpuProcessInfoHandler.KillAllGpuProcess();
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; the remaining provider groups still run.
                    LOG.Error("Exception when trying to kill GPUInfo process : " + ex.Message);
                }
            }
        }
        #endregion

        /// <summary>
        /// Takes each monitor from MonitorV2Loader, pops its cache and numbers the entries per
        /// cache from 1; for example, a cache yielding three entries gives Instance 1, 2 and 3.
        /// ToList forces the numbering to happen here.
        /// </summary>
        private List<MonitorDataClass> GetMonitorV2DataClasses()
        {
            return new MonitorV2Loader().LoadProviders().Select(MonitorCache.ForMonitor).SelectMany(
                        (MonitorCache cache) =>
                        {
                            var instance = 0;
                            return cache.PopAll().Select(dataclass =>
                            {
                                dataclass.Instance = ++instance;
                                return dataclass;
                            });
                        }).ToList();
        }

        /// <summary>
        /// Collects tokens from the files described by NonProvidersInfo and deletes each file it
        /// reads. A failure on one file is logged and the loop moves on to the next file.
        /// </summary>
        private List<JToken> GetNonProviderDataClassesToken()
        {
            List<JToken> nonProviderDataClassList = new List<JToken>();
            foreach (var item in NonProvidersInfo)
            {
                try
                {
                    // For the runtime entries, this takes the shared file-IO mutex so the read and
                    // delete do not interleave with other users of that mutex.
                    item.SetMutex();
                    // A null result from GetFiles is treated as no files.
                    foreach (string lg in item.GetFiles() ?? Enumerable.Empty<string>())
                    {
                        try
                        {
                            var windowsRuntimeFile = new FileInfo(lg);
                            if (windowsRuntimeFile.Exists)
                            {
                                // The text from FileSystemUtils.ReadLine is decrypted first when
                                // the entry is marked encrypted.
                                string json = FileSystemUtils.ReadLine(lg);
                                if (item.FileEncrypted)
                                {
                                    json = CryptoUtils.DecryptString(json);
                                }
                                if (!string.IsNullOrEmpty(json))
                                {
                                    // WindowsRunTime.json goes through ParseJTokenList with the
                                    // "7.50" argument and the ClassID key; every other file is
                                    // expected to hold a JSON array of tokens.
                                    if (windowsRuntimeFile.Name.Equals("WindowsRunTime.json"))
                                    {
                                        nonProviderDataClassList.AddRange(TouchpointAnalyticsClientJsonConverter.ParseJTokenList("7.50", json, new string[] { "ClassID" }));
                                    }
                                    else
                                    {
                                        nonProviderDataClassList.AddRange(JsonConvert.DeserializeObject<List<JToken>>(json));
                                    }
                                }
                                // The file is deleted even when its content was empty, so the same
                                // data is not collected next run; if parsing throws, the delete is
                                // skipped and the file stays on disk.
                                windowsRuntimeFile.Delete();
                            }
                        }
                        catch (Exception ex)
                        {
                            LOG.Error(ex);
                        }
                    }
                    item.ReleaseMutex();
                }
                catch (Exception ex)
                {
                    LOG.Debug(ex);
                }
            }
            if (nonProviderDataClassList != null && nonProviderDataClassList.Count > 0)
            {
                // Distinct with JToken.EqualityComparer compares tokens deeply, so two identical
                // tokens read from different files collapse into one.
                nonProviderDataClassList = nonProviderDataClassList.Distinct(JToken.EqualityComparer).ToList();
            }
            return nonProviderDataClassList;
        }

        /// <summary>
        /// Logs the provider names joined by commas; for example, providers A, B and C give
        /// "Scheduled providers: A,B,C". A null or empty list gives a warning instead.
        /// </summary>
        private void GetScheduledProvidersName(List<Provider> providers)
        {
            if (providers != null && providers.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var x in providers)
                {
                    if (x is Provider)
                    {
                        if (!string.IsNullOrEmpty(sb.ToString()))
                        {
                            sb.Append(",");
                            sb.Append(x.Name);
                        }
                        else
                        {
                            sb.Append(x.Name);
                        }
                    }
                }
                LOG.Info("Scheduled providers: " + Convert.ToString(sb));
            }
            else
            {
                LOG.Warn("No Scheduled Provider(s) Found.");
            }
        }

        /// <summary>
        /// Runs one group at a time: each provider gets its own background thread, and the caller
        /// waits up to waitTime before moving to the next provider.
        /// </summary>
        private void ProcessProviders(List<Provider> providers, TimeSpan waitTime)
        {
            foreach (Provider provider in providers)
            {
                // Please try to keep it as first THING for each group processing. 
                if (!SystemManager.Instance.NotifyCoreStatus())
                {
                    LOG.Info("System is shutting down so stopping data collection from the providers.");
                    return;
                }
                // The finally block disposes the provider whether it finished, threw or timed out,
                // so each provider object serves a single run.
                try
                {
                    LOG.Debug("Start collecting data for [" + provider.Name + "]");
                    // check limit for provider and wait
                    if (_coreThrottleHandler.Enable)
                    {
                        _coreThrottleHandler.ProviderName = provider.Name;
                        _coreThrottleHandler.CheckThrottleRequired();
                    }

                    Thread thread = new Thread(QueryProviderDelegate);
                    // A background thread does not keep the process alive if a provider never
                    // returns.
                    thread.IsBackground = true;
                    thread.Name = provider.Name;
                    thread.Start(provider);

                    // Join returns false on timeout; Abort then raises ThreadAbortException inside
                    // the thread, which QueryProviderDelegate catches and logs.
                    if (!thread.Join(waitTime))
                    {
                        thread.Abort();
                    }
                }
                catch (Exception exc)
                {
                    string message = "Error While processing provider " + provider.Name + "." + exc.Message;
                    LOG.Warn(message);
                    _logManager.LogWindowsEventWarning(message, WindowsEventCodes.WINDOWS_EVENT_ERROR_PROVIDER_PROCESS);
                }
                finally
                {
                    // Provider data collection complete for(single run) or disable the observer(by using dispose) to release unmanaged resource(if any). 
                    provider.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds one status record from the performance counter, the provider count and the folder
        /// sizes. It appends the record to the Status history file and queues its token directly.
        /// </summary>
        private void CollectStatus(ProcessPerformanceCounter performanceCounter, int providerCount, TimeSpan ellapsedTime)
        {
            string programDataFolderPath = TouchpointAnalyticsClientConstants.CommonDataFolderPath;

            StatusDataClass statusDataClass = new StatusDataClass();

            // The record time is local, while the elapsed time was measured in UTC.
            statusDataClass.DateTime = DateTime.Now;
            statusDataClass.Instance = 1;
            statusDataClass.AverageCpuUsage = performanceCounter.AverageCpuUsage;
            statusDataClass.AverageIORead = performanceCounter.AverageIORead;
            statusDataClass.AverageIOWrite = performanceCounter.AverageIOWrite;

            // Folder sizes are converted from bytes to mebibytes; for example, 5242880 bytes
            // becomes 5.0.
            statusDataClass.ProgramDataFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(programDataFolderPath)) / 1024f / 1024f;
            statusDataClass.TransferInterfaceFolderSize =
                FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(programDataFolderPath, "Transfer Interface"))) / 1024f / 1024f;
            statusDataClass.HistoryFolderSize =
                FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(programDataFolderPath, "History"))) / 1024f / 1024f;
            statusDataClass.LogsFolderSize =
                FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(programDataFolderPath, "Logs"))) / 1024f / 1024f;

            statusDataClass.ProvidersRun = providerCount;
            statusDataClass.ProvidersElapsedTime = (long)ellapsedTime.TotalMilliseconds;
            statusDataClass.PeakMemoryUsage = performanceCounter.PeakMemoryUsage;
            statusDataClass.AverageMemoryUsage = performanceCounter.AverageMemoryUsage;
            statusDataClass.PeakCpuUsage = performanceCounter.PeakCpuUsage;
            statusDataClass.PeakIORead = performanceCounter.PeakIORead;
            statusDataClass.PeakIOWrite = performanceCounter.PeakIOWrite;

            HistoryFile.FileForNameAndType("Status", typeof(StatusDataClass), _maxHistoryFileSize).AppendToFile(new List<StatusDataClass> { statusDataClass });
            // Added without Collect, so the split check and TotalDataClasses do not see this
            // token.
            _collector.DataClassesCollected.Add(DataClassUtils.GetJsonRepresentationFromDataClass(statusDataClass));
        }

        /// <summary>
        /// Thread entry point; the provider arrives as an object because of the parameterized
        /// thread start.
        /// </summary>
        private void QueryProviderDelegate(object providerObj)
        {
            Provider provider = (Provider)providerObj;
            try
            {
                ProcessProvider(provider);
            }
            catch (ThreadAbortException)
            {
                String message = "Provider " + provider.Name + " took too long to finish. Aborting.";
                LOG.Warn(message);
                _logManager.LogWindowsEventError(message, WindowsEventCodes.WINDOWS_EVENT_ERROR_PROVIDER_NOT_RESPONDING);
            }
        }

        /// <summary>
        /// For one provider, resets its counters, checks its state and history files, runs the
        /// provider against the shared collector and records a summary line.
        /// </summary>
        private void ProcessProvider(Provider provider)
        {
            LOG.InfoFormat("Querying provider {0} for new data classes...", provider.Name);
            try
            {
                // Must precede CollectNewDataClasses, because Collect indexes
                // DataClassesOfProvider[provider] and TotalNumberOfDataClassesOfType[type] and
                // would throw KeyNotFoundException without these entries.
                _collector.InitializeProvider(provider);
                DateTime startTime = DateTime.UtcNow;

                FileInfo stateFile = FindStateFileForProvider(provider);

                LOG.DebugFormat("Checking if state file for provider {0} hasn't been tampered with...", provider.Name);
                // A state file that fails hash validation is deleted before the provider reads it,
                // so the provider starts from a missing state file.
                ValidateFileHash(stateFile, WindowsEventCodes.WINDOWS_EVENT_GENERIC_ERROR);

                LOG.DebugFormat("Checking if history files for provider {0} hasn't been tampered with...", provider.Name);
                // An HPAppsProvider keeps one history file per app metadata entry, so each of
                // those is checked; any other provider has a single history file.
                if (provider is HPAppsProvider)
                {
                    (provider as HPAppsProvider).AppsMetadata.ForEach((HPAppMetadata metadata) =>
                        ValidateFileHash(HistoryFile.FileForNameAndType(metadata.HistoryFileName, typeof(HPAppsBaseDataClass), 10485760).BackingFile, WindowsEventCodes.WINDOWS_EVENT_GENERIC_WARNING));
                }
                else
                {
                    ValidateFileHash(HistoryFile.FileForProvider(provider, 10485760).BackingFile, WindowsEventCodes.WINDOWS_EVENT_GENERIC_WARNING);
                }
                // Create wrapper for Provider
                EventLogManager.GetEventLogWrapper(provider);
                // The provider gets its state file and the collector; every data class it reports
                // passes through Collect on this thread.
                provider.CollectNewDataClasses(new ProviderStateFile(stateFile), _collector);

                TimeSpan elapsedTime = DateTime.UtcNow - startTime;

                // InitializeProvider reset this counter to 0, so the value is the number of data
                // classes of this type reported during this call.
                int totalDataClassesCount = _collector.TotalNumberOfDataClassesOfType[provider.DataClassType];
                if (totalDataClassesCount > 0)
                {
                    LOG.InfoFormat("Provider {0} returned {1} new data classes in {2}ms.", provider.Name, totalDataClassesCount, elapsedTime.TotalMilliseconds);
                    lock (_providerResult)
                    {
                        // Example: Battery returning one class in 250.7 ms gives " * Battery: 1
                        // dataclass in 250ms"; three classes give "dataclasses", and the cast
                        // truncates the milliseconds.
                        _providerResult.Add(string.Format(" * {0}: {1} dataclass{2} in {3}ms", provider.Name, totalDataClassesCount, (totalDataClassesCount > 1 ? "es" : ""), (int)elapsedTime.TotalMilliseconds));
                        // Only called when at least one data class was produced.
                        provider.UploadedProviderInfo(totalDataClassesCount);
                    }
                }
                else
                {
                    LOG.InfoFormat("Provider {0} returned no new data classes.", provider.Name);
                    lock (_providerResult)
                    {
                        _providerResult.Add(string.Format(" * {0}: no new dataclass in {1}ms", provider.Name, (int)elapsedTime.TotalMilliseconds));
                    }
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("Providers {0} threw an exception: {1}", provider.Name, exc.Message);
                LOG.Warn(message);
                _logManager.LogWindowsEventError(message, WindowsEventCodes.WINDOWS_EVENT_ERROR_PROVIDER_EXCEPTION);
            }
        }

        /// <summary>
        /// Refresh makes Exists reflect the disk now, and a missing file passes. Any result other
        /// than OK deletes the file: MODIFIED is logged as a security warning to the event log, and
        /// any other result only at info level.
        /// </summary>
        private void ValidateFileHash(FileInfo file, WindowsEventCodes errorCode)
        {
            file.Refresh();
            if (!file.Exists) return;

            HashStore.HashMatchingResult validationResult = HashStore.Instance.Validate(file.FullName);
            LOG.DebugFormat("Hash validation for {0} is {1}", file.FullName, validationResult);
            if (validationResult != HashStore.HashMatchingResult.OK)
            {
                if (validationResult == HashStore.HashMatchingResult.MODIFIED)
                {
                    string message = string.Format("-- SECURITY WARNING -- File '{0}' has been tampered with! It will be deleted.", file.FullName);
                    LOG.WarnFormat(message);
                    _logManager.LogWindowsEventWarning(message, WindowsEventCodes.WINDOWS_EVENT_ERROR_HASH_WARNING);
                }
                else
                {
                    LOG.InfoFormat("File '{0}' state is unknown, deleting it to avoid data injection", file.FullName);
                }

                if (file.Exists)
                {
                    file.Delete();
                }

                // Refreshed after the delete so callers holding this FileInfo see Exists as false.
                file.Refresh();
            }
        }

        /// <summary>
        /// The state file path is ProviderStateFolder plus the provider's full type name plus
        /// ".dat"; for example, type A.B.Foo gives "A.B.Foo.dat", so two providers of the same type
        /// share one file.
        /// </summary>
        private FileInfo FindStateFileForProvider(Provider provider)
        {
            FileInfo stateFile =
                new FileInfo(
                    Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, provider.GetType().FullName + ".dat"));
            if (!stateFile.Directory.Exists)
            {
                stateFile.Directory.Create();
            }
            return stateFile;
        }

        /// <summary>
        /// Starts from the default unit. When deployer consent is not CONSENT_TRUE, it records the
        /// unit in the "Unit" history file, appending only when that history is empty or its last
        /// entry is not Equal to this unit. The same unit is returned either way.
        /// </summary>
        private Unit BuildUnit()
        {
            Unit unit = Unit.CreateDefault();
            var skipUnitData = false;

            OwnerShipUtils.ConsentEnum isConsent = TaInstallerUtils.HasDeployerConsent;
            LOG.Debug($"For Unit deployer consent status :: [{isConsent}]");
            if (isConsent != OwnerShipUtils.ConsentEnum.CONSENT_TRUE)
            {
                LOG.Debug($"Skip uint data as deployer [{isConsent}] consent.");
                skipUnitData = true;
            }

            if (skipUnitData)
            {
                var historyFile = HistoryFile.FileForNameAndType("Unit", typeof(Unit), _maxHistoryFileSize);
                historyFile.LoadFromFile(false);
                if (historyFile.DeserealizedList.Count == 0)
                {
                    historyFile.AppendToFile(new List<Unit>() { unit });
                }
                else
                {
                    if (!((Unit)historyFile.DeserealizedList[historyFile.DeserealizedList.Count - 1]).Equals(unit))
                    {
                        historyFile.AppendToFile(new List<Unit>() { unit });
                    }
                }
            }
            return unit;
        }

        /// <summary>
        /// Per-provider buffer: the data classes not yet written to history and their total
        /// serialized size in bytes.
        /// </summary>
        public class ProviderDataClassContainer
        {
            public List<DataClass> DataClasses { get; set; }

            public int ProviderSize { get; set; }
        }

        /// <summary>
        /// Shared by every provider thread of a run. It queues JSON tokens for upload files and
        /// keeps typed data classes per provider for history, splitting files by size and writing
        /// them on background threads.
        /// </summary>
        private class DataClassCollector : IDataClassCollector
        {
            private ProviderRunner _runner;
            private int _maxHistoryFileSize;
            /// <summary>
            /// 2097152 bytes; a split happens once the running total passes 90% of it, that is
            /// 1887436.8 bytes.
            /// </summary>
            private const int MAX_FILE_SIZE = 2097152;
            /// <summary>
            /// Bytes counted since the last split, including tokens collected with canPublish
            /// false; it is reset after each split.
            /// </summary>
            private int totalDataClassesSize;

            /// <summary>
            /// Per data class type counter that supplies consecutive Instance numbers.
            /// </summary>
            public Dictionary<Type, int> TotalNumberOfDataClassesOfType { get; private set; }

            public Dictionary<Provider, ProviderDataClassContainer> DataClassesOfProvider { get; private set; }

            /// <summary>
            /// Tokens waiting to be written to the next file.
            /// </summary>
            public List<JToken> DataClassesCollected { get; private set; }

            public List<FileInfo> SerializedFiles { get; private set; }

            private long _totalDataClasses;
            public long TotalDataClasses => _totalDataClasses;

            /// <summary>
            /// Every serializing thread started is kept so Flush can join them all.
            /// </summary>
            private readonly List<Thread> _serializingThreads = new List<Thread>();

            /// <summary>
            /// Appended to the file name, so two files created within the same timestamp still get
            /// distinct names.
            /// </summary>
            private int _fileCount;

            public DataClassCollector(ProviderRunner runner, int maxHistoryFileSize)
            {
                DataClassesOfProvider = new Dictionary<Provider, ProviderDataClassContainer>();
                TotalNumberOfDataClassesOfType = new Dictionary<Type, int>();
                DataClassesCollected = new List<JToken>();
                SerializedFiles = new List<FileInfo>();

                _runner = runner;
                _maxHistoryFileSize = maxHistoryFileSize;
            }

            /// <summary>
            /// Gives the data class the next instance number of its type, for example 3 for the
            /// third class of that type this run. It measures the serialized size with nulls
            /// ignored, as in the written files, and records the class and its size for the
            /// provider's history.
            /// </summary>
            public void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass
            {
                var size = 0;

                lock (TotalNumberOfDataClassesOfType)
                {
                    dataClass.Instance = ++TotalNumberOfDataClassesOfType[dataClass.GetType()];
                }

                var jtoken = DataClassUtils.GetJsonRepresentationFromDataClass(dataClass);

                lock (DataClassesOfProvider)
                {
                    var serialized = JsonConvert.SerializeObject(jtoken, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    size = Encoding.UTF8.GetByteCount(serialized);

                    DataClassesOfProvider[provider].DataClasses.Add(dataClass);
                    DataClassesOfProvider[provider].ProviderSize += size;
                }

                // The measured size is passed on, so the token is not serialized a second time.
                Collect(jtoken, size, canPublish);
            }

            /// <summary>
            /// Adds a token to the pending list and counts its bytes, measuring them when 0 is
            /// passed. With tokens of 100000 bytes each, the 19th brings the total to 1900000, past
            /// 1887436.8, so those 19 tokens are split off into a file.
            /// </summary>
            public void Collect(JToken dataClassToken, int dataClassTokenSize = 0, bool canPublish = true)
            {
                List<JToken> dataClassesCollectedClone = null;
                Interlocked.Increment(ref _totalDataClasses);

                //if size of the token is not passed will calculate. (calculating can make a delay in execution)
                if (dataClassTokenSize == 0)
                {
                    var serialized = JsonConvert.SerializeObject(dataClassToken, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    dataClassTokenSize = Encoding.UTF8.GetByteCount(serialized);
                }

                totalDataClassesSize += dataClassTokenSize;

                // With canPublish false, the bytes still count toward the threshold but the token
                // is never queued, and no split is checked on that call.
                if (canPublish)
                {
                    lock (DataClassesCollected)
                    {
                        DataClassesCollected.Add(dataClassToken);
                        if (totalDataClassesSize > MAX_FILE_SIZE * .90)
                        {
                            // The pending list is copied and cleared under the lock, so the
                            // serializing thread owns its snapshot while new tokens go into the
                            // emptied list.
                            dataClassesCollectedClone = new List<JToken>(DataClassesCollected);
                            DataClassesCollected.Clear();
                        }
                    }
                }

                if (dataClassesCollectedClone != null)
                {
                    string messageFormat = 
                        $"Splitting file as total size limit exceeded. Total file size - {totalDataClassesSize} bytes. Total data classes collected - {dataClassesCollectedClone.Count}";
                    LOG.Debug(messageFormat);
                    SerializeListToFile(dataClassesCollectedClone);
                    // Reset only after SerializeListToFile has logged the total for this batch.
                    totalDataClassesSize = 0;
                }
            }

            /// <summary>
            /// Starts a background thread that writes one encrypted file for the given tokens and
            /// then appends buffered provider data classes to history. A null list is treated as
            /// empty, and the average size uses integer division.
            /// </summary>
            private void SerializeListToFile(List<JToken> fullList, bool forceHistoryUpdate = false)
            {
                if(fullList == null)
                {
                    fullList = new List<JToken>();
                }

                var averageDataClassSize = fullList.Count == 0 ? 0 : totalDataClassesSize / fullList.Count;

                var messageFormat = $"Serilizing file invoked. Total size - {totalDataClassesSize} bytes. Total data classes collected - {fullList.Count}. Average data class size = {averageDataClassSize}";
                LOG.Debug(messageFormat);
                _logManager.LogWindowsEventInformation(messageFormat, WindowsEventCodes.WINDOWS_EVENT_GENERIC_INFO);

                Thread serializingThread = new Thread(() =>
                {
                    try
                    {
                        LOG.Debug("Starting with serializing file");
                        // The header holds the unit and an empty data class list; the tokens are
                        // merged in afterwards by AppendDataClassTokens.
                        Event objFromTemplate = new Event { DataClasses = new List<DataClass>(), Unit = _runner._unit };
                        LOG.Debug("Serializing unit data");
                        var content = JsonConvert.SerializeObject(objFromTemplate, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
                        LOG.Debug("Serializing data class tokens data");
                        content = AppendDataClassTokens(content, fullList);
                        // The whole JSON text is encrypted before it reaches disk.
                        content = CryptoUtils.EncryptString(content);
                        FileInfo collectorFile;
                        try
                        {
                            // Guards the file counter, because several serializing threads can
                            // name files at the same time.
                            lock (this)
                            {
                                collectorFile = new FileInfo(
                                    $"{TouchpointAnalyticsClientConstants.CommonDataFolderPath}/JSON Files/TouchpointAnalyticsClient_{TimeUtils.UtcNowTimestamp()}_{++_fileCount}.json");
                            }

                            LOG.InfoFormat("Serializing to file {0}", collectorFile.FullName);
                            collectorFile.Directory.Create();
                            File.WriteAllText(collectorFile.FullName, content);

                            lock (SerializedFiles)
                            {
                                SerializedFiles.Add(collectorFile);
                            }
                        }
                        catch (Exception e)
                        {
                            LOG.Error("Unable to serialize content to disk. Reason: " + e.Message);
                            // Rethrown to the outer catch, so the history update below is skipped
                            // when the file could not be written.
                            throw;
                        }

                        try
                        {
                            lock (DataClassesOfProvider)
                            {
                                foreach (KeyValuePair<Provider, ProviderDataClassContainer> kvp in DataClassesOfProvider)
                                {
                                    List<DataClass> localList = null;
                                    // A provider's buffered classes go to history when forced by
                                    // Flush or when they exceed 1 MiB; the buffer is emptied so
                                    // the next batch starts at zero.
                                    if (forceHistoryUpdate || kvp.Value.ProviderSize > 1048576) // 1MB
                                    {
                                        LOG.Debug(string.Format("Provider {0} data classes collected count - {1}. Total size taken - {2}", kvp.Key.Name, kvp.Value.DataClasses.Count, kvp.Value.ProviderSize));
                                        localList = new List<DataClass>(kvp.Value.DataClasses);
                                        kvp.Value.DataClasses.Clear();
                                        kvp.Value.ProviderSize = 0;
                                    }

                                    if (localList != null && localList.Count > 0)
                                    {
                                        LOG.InfoFormat("Updating history for provider {0}", kvp.Key.Name);

                                        if (kvp.Key is HPAppsProvider)
                                        {
                                            // Classes are grouped by AppName; a metadata entry
                                            // with no matching classes gets an empty sequence from
                                            // the lookup.
                                            var dataClassesByApp = localList.ToLookup(dc => ((HPAppsBaseDataClass)dc).AppName, dc => dc);

                                            (kvp.Key as HPAppsProvider).AppsMetadata.ForEach((HPAppMetadata metadata) =>
                                                HistoryFile.FileForNameAndType(metadata.HistoryFileName, typeof(HPAppsBaseDataClass), 10485760)
                                                    .AppendToFile(dataClassesByApp[metadata.AppName].ToList()));
                                        }
                                        else
                                        {
                                            HistoryFile.FileForProvider(kvp.Key, _maxHistoryFileSize).AppendToFile(localList);
                                        }
                                    }
                                }
                            }
                        }
                        catch (IOException exc)
                        {
                            // An IO failure during history writing is logged at warning level and
                            // does not remove the file already written.
                            LOG.Warn(exc.Message);
                        }
                    }
                    catch (Exception exc)
                    {
                        LOG.Error(exc);
                    }
                });
                lock (_serializingThreads)
                {
                    _serializingThreads.Add(serializingThread);
                }

                serializingThread.IsBackground = true;
                serializingThread.Start();
            }

            #region append non provider data
            /**
            * <summary>This function Append non provider data class to provider dataclasses</summary>    
            * @param content          
            * @param List<JToken> dataClassTokens
            * @return string
            */
            private string AppendDataClassTokens(string content, List<JToken> dataClassTokens)
            {
                // Parses the header JSON, takes its "unit" and "events" values, appends the tokens
                // and rebuilds the object with the same two keys. If nothing ends up in events,
                // the thrown exception reaches the serializing thread and no file is written.
                string newContent = string.Empty;
                try
                {
                    JObject fileData = JObject.Parse(content);
                    var unitData = fileData.SelectToken("unit");
                    var providerData = JArray.Parse(Convert.ToString(fileData.SelectToken("events")))
                                          .Select(item => JToken.Parse(Convert.ToString(item))).ToList();

                    if (dataClassTokens != null && dataClassTokens.Count > 0)
                    {
                        providerData.AddRange(dataClassTokens);
                    }

                    if (providerData == null || providerData.Count == 0)
                    {
                        // This message is matched in the catch below and rethrown; other failures
                        // fall back to the unmodified content.
                        throw new Exception("No Event Data found.");
                    }

                    JObject request = new JObject();
                    request.Add("unit", unitData);
                    request.Add("events", JToken.FromObject(providerData));

                    newContent = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                }
                catch (Exception exc)
                {
                    if (exc.Message.Equals("No Event Data found."))
                    {
                        throw exc;
                    }
                    // Any parse failure other than the empty-events case returns the header JSON
                    // as it was.
                    LOG.Error("Unable to get data Append-NonProvider data so only sending Core-Provider data.");
                    newContent = content;
                }
                return newContent;
            }
            #endregion

            /// <summary>
            /// Forces a final write with history update for all buffered providers, even when
            /// nothing is pending. With an empty list, a file is written only if the header already
            /// carries events; otherwise the exception from AppendDataClassTokens also skips that
            /// history update.
            /// </summary>
            public void Flush()
            {
                LOG.Debug($"[{DataClassesCollected.Count}] provider data collected.");
                if (DataClassesCollected.Count > 0)
                {
                    SerializeListToFile(DataClassesCollected, true);
                }
                else
                {
                    LOG.Debug(
                            "Trying to upload service monitor data.");
                    SerializeListToFile(new List<JToken>(), true);
                }


                // Joining every serializing thread guarantees that all files and history writes
                // have finished before Run reads SerializedFiles.
                _serializingThreads.ForEach(thread => thread.Join());
            }

            /// <summary>
            /// Creates an empty buffer for the provider and sets its type counter to 0, replacing
            /// any earlier entries, so instance numbers restart at 1 for each provider.
            /// </summary>
            public void InitializeProvider(Provider provider)
            {
                lock (DataClassesOfProvider)
                {
                    DataClassesOfProvider[provider] = new ProviderDataClassContainer { DataClasses = new List<DataClass>(), ProviderSize = 0 };
                }

                lock (TotalNumberOfDataClassesOfType)
                {
                    TotalNumberOfDataClassesOfType[provider.DataClassType] = 0;
                }
            }
        }

    }
}
