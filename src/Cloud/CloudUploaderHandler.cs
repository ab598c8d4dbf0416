/*
 * Decides whether collected data may leave the machine and hands it to a CloudStorageManager.
 * SaveToDisk writes encrypted JSON files and, in most cases, passes them straight to Process,
 * which uploads when ShouldUpload allows and otherwise puts every file in the backlog.
 * Authenticate turns authorization failures driven by the configuration file into an intervention
 * level and sets the public flag that ShouldUpload checks. FlushBacklog and the WebWorker entry
 * point retry the backlog, the latter without consulting ShouldUpload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public class CloudUploaderHandler : IHttpInterface, IAnalyticsConsentHelper
    {
        private static ILog LOG = LogManager.GetLogger(typeof(CloudUploaderHandler));

        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(CloudUploaderHandler));

        private readonly CloudStorageManager _cloudManager = new CloudStorageManager();

        /// <summary>
        /// Set by Authenticate on HOLD or STOP and read by CloudUploaderShouldHelper; nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool _transferDisabledByAuthorization;

        /// <summary>
        /// Per-instance counter added to file names so that files saved with the same timestamp
        /// still get distinct names.
        /// </summary>
        private int _fileCount;

        /// <summary>
        /// Returns NONE when all configuration checks pass. HOLD and STOP both block later uploads
        /// through the flag; UNINSTALL and DISABLE are only returned and leave the flag as it was.
        /// </summary>
        public ControlInterventionLevel Authenticate()
        {
            try
            {
                AuthorizationController.DoAuthorization();
                return ControlInterventionLevel.NONE;
            }
            catch (AuthorizationControlException e)
            {
                if (e.InterventionLevel == ControlInterventionLevel.HOLD ||
                    e.InterventionLevel == ControlInterventionLevel.STOP)
                {
                    LOG.Warn("*** WARNING | TRANSFERS ARE TEMPORARILY DISABLED ***");
                    _transferDisabledByAuthorization = true;
                }

                if (e.InterventionLevel == ControlInterventionLevel.STOP)
                {
                    LOG.Warn("*** WARNING | PERMANENTLY DISABLING ALL UPLOADS! | WARNING ***");
                    _transferDisabledByAuthorization = true;
                }

                return e.InterventionLevel;
            }
        }

        public string Name
        {
            get { return "CloudUploaderHandler"; }
        }

        /// <summary>
        /// Writes to CommonDataFolderPath/JSON
        /// Files/&lt;monitorName&gt;_&lt;timestamp&gt;_&lt;count&gt;.json, creating the folder when
        /// needed. Content that is not a JSON object is first serialized as a JSON string, and the
        /// result is encrypted before writing. Unless farewell is set, the file is then processed
        /// as monitor data. Any exception, including one from Process, yields false even if the
        /// file was already written. Example: monitorName "Cpu" on the third save gives "Cpu_" +
        /// timestamp + "_3.json".
        /// </summary>
        public bool SaveToDisk(string contentToFlush, string monitorName, bool farewell = false)
        {
            try
            {
                string fileName = monitorName + "_{0}_{1}";
                var timestamp = TimeUtils.UtcNowTimestamp();
                var path = TouchpointAnalyticsClientConstants.CommonDataFolderPath +
                           "/JSON Files/" +
                           string.Format(fileName, timestamp, ++_fileCount) + ".json";
                var fi = new FileInfo(path);

                if (fi.Directory != null && !fi.Directory.Exists)
                {
                    LOG.Debug("[" + fi.Directory + "] directory does not exists. Creating it...");
                    fi.Directory.Create();
                }

                if (!IsValidJson(contentToFlush))
                {
                    contentToFlush = JsonConvert.SerializeObject(contentToFlush, Formatting.Indented,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                }
                contentToFlush = CryptoUtils.EncryptString(contentToFlush);

                File.WriteAllText(fi.FullName, contentToFlush);

                if (!farewell)
                {
                    Process(new List<FileInfo> { fi }, uploadingMonitorData: true);
                }

                LOG.Info("File to be sent succesfully saved at [" + path + "]");

                return true;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to create file to be flushed to the cloud. Reason: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// When upload is allowed, it connects first, which can throw, and then sends each file;
        /// the client leaves any file that fails in a retry folder. An empty list triggers a
        /// backlog flush instead, since otherwise only a successful upload triggers one. When
        /// upload is not allowed, every file goes to the backlog with its hash recorded.
        /// </summary>
        public void Process(List<FileInfo> filesToUpload, bool uploadingMonitorData = false)
        {
            if (ShouldUpload())
            {
                LOG.Warn("ShouldUpload: True. Data will be uploaded.");
                _cloudManager.Connect();

                LOG.Warn("Starting to upload files...");
                foreach (var file in filesToUpload)
                {
                    _cloudManager.UploadFile(file, uploadingMonitorData);
                }

                if (filesToUpload.Count == 0)
                {
                    _cloudManager.FlushFailedFiles();
                }
            }
            else
            {
                LOG.Warn("ShouldUpload: False. Data will not be uploaded.");

                // Add to backlog for later (when ShouldUpload condition is TRUE again)
                filesToUpload.ForEach(file => { _cloudManager.AddToBacklog(file); });
                LOG.Warn("[" + filesToUpload.Count + "] files were added to the backlog (retry-later)");
            }
        }

        /// <summary>
        /// Connects and uploads without consulting ShouldUpload; the result is only logged.
        /// </summary>
        public void FarewellUpload(FileInfo fileToUpload, bool uploadingMonitorData = false)
        {
            _cloudManager.Connect();

            var wascompletelyuploaded = _cloudManager.UploadFile(fileToUpload, uploadingMonitorData);

            LOG.Warn("Consent Revocation upload result: " + wascompletelyuploaded);
        }

        /// <summary>
        /// Returns true in every case; failures of single files are only logged by
        /// CloudStorageManager.
        /// </summary>
        public bool AddToBacklog(List<FileInfo> filesToAdd)
        {
            LOG.Warn("Adding files to backlog...");

            foreach (var file in filesToAdd)
            {
                _cloudManager.AddToBacklog(file);
            }

            return true;
        }

        /// <summary>
        /// Any exception from the consent, transmission or throttling checks is logged as a warning
        /// and treated as no.
        /// </summary>
        public bool ShouldUpload()
        {
            try
            {
                return this.ShouldUpload(this, LOG);
            }
            catch (Exception e)
            {
                var exceptionMessage = "Unable to transfer data due to an exception when checking for 'ShouldUpload' : " + e.Message;
                LOG.Warn(exceptionMessage);
                _logManager.LogWindowsEventWarning(exceptionMessage, WindowsEventCodes.WRONG_DEVICE_DEFINITION);
            }

            return false;
        }

        public bool IsTransmissionDisabled()
        {
            if (BaseTouchpointAnalyticsClientProperties.TransmissionEnabled)
                return false;

            LOG.Warn("*** UPLOAD DISABLED, ADDING TO BACKLOG (retry-later) ***");
            return true;
        }

        /// <summary>
        /// Only a JSON object passes, because arrays and scalars make JObject.Parse throw. For
        /// example "[1,2]" is rejected, so SaveToDisk stores it as a quoted JSON string.
        /// </summary>
        private bool IsValidJson(string content)
        {
            bool valid = false;

            try
            {
                JObject.Parse(content);
                valid = true;
            }
            catch (Exception)
            {
                valid = false;
            }

            return valid;
        }

        public void FlushBacklog()
        {
            if (ShouldUpload())
            {
                _cloudManager.Connect();
                _cloudManager.FlushFailedFiles();
            }
        }

        /// <summary>
        /// Connects and flushes the backlog without checking ShouldUpload; any exception, including
        /// an authorization one, is only logged.
        /// </summary>
        void IHttpInterface.WebWorker()
        {
            try
            {
                _cloudManager.Connect();
                _cloudManager.FlushFailedFiles();
            }
            catch (Exception e)
            {
                LOG.Error("Failed to connect to cloud or failed to upload files from retry-later" + e.Message);
            }
        }
    }
}
