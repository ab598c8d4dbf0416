/*
 * Wraps one CloudClient for the uploader. Connect checks authorization, reads the destination from
 * the configuration file and builds a Kinesis client with its target stream name; UploadFile then
 * sends a file and, on success, flushes the backlog. The backlog is protected by stored hashes:
 * each file placed there gets its hash recorded through HashStore, and FlushFailedFiles deletes
 * any backlog file whose hash no longer validates instead of sending it. ClearBacklog and
 * AddToBacklog work through a separate FolderManager created for this class.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    internal class CloudStorageManager
    {
        private const string DEFAULT_CONTAINER = "active-health";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudStorageManager));
        
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(CloudUploaderHandler));
        
        private CloudClient _cloudClient;
        
        /// <summary>
        /// Set only when Connect completes without error, and never cleared here; UploadFile
        /// refuses to run until it is set.
        /// </summary>
        private bool _connected;

        /// <summary>
        /// Read from transfer.cloudDestinationTarget and passed as the container to every
        /// CloudClient call.
        /// </summary>
        private string _container;

        private FolderManager _manager = new FolderManager(typeof(CloudStorageManager));

        /// <summary>
        /// Requires an earlier successful AuthorizationController.DoAuthorization; without one it
        /// throws before anything else is tried. Only the destination "kinesis" is accepted, in any
        /// letter case because of ToUpper. An AuthorizationControlException raised while building
        /// the client reaches the caller. Other failures, such as an unknown destination or an
        /// empty target, are only logged and leave _connected unchanged.
        /// </summary>
        public void Connect()
        {
            //Lets double check if we are in OK tolerance levels
            if (!AuthorizationController.IsAuthenticated)
            {
                var exception = "Unauthorized";

                LOG.Error(exception);
                _logManager.LogWindowsEventError(exception, WindowsEventCodes.UNAUTHORIZED);
                throw new Exception("Unauthorized");
            }
            try
            {
                var properties = new CloudProperties();

                var compressedPayload = TaConfigurationFile.Instance.ReadBool("transfer.compressedPayload");

                var destination = TaConfigurationFile.Instance.ReadString("transfer.cloudDestination");
                if (!string.IsNullOrEmpty(destination) &&
                    destination.ToUpper() == "KINESIS")
                {
                    _cloudClient = new ConnectionBuilder()
                                    .SetAmazonProperties(properties)
                                    .Build(ConnectionPolicy.AMAZON_KINESIS);
                    _container = TaConfigurationFile.Instance.ReadString("transfer.cloudDestinationTarget");

                    if (string.IsNullOrEmpty(_container))
                    {
                        throw new ArgumentException("CloudDestinationBucket wasn't set");
                    }
                    LOG.Info("Target set to Kinesis DataStream");
                }
                else
                {
                    throw new NotImplementedException("Destination " + destination + " is not a valid one");
                }

                // ReadBool returns a nullable value; a missing setting counts as false.
                _cloudClient.CompressPayload = compressedPayload.HasValue && (bool)compressedPayload;

                _connected = true;

            }
            catch (AuthorizationControlException)
            {
                throw;
            }
            catch (Exception e)
            {
                var exceptionMessage = "Couldn't connect to the cloud : " + e.Message;
                LOG.Error(exceptionMessage);
                _logManager.LogWindowsEventError(exceptionMessage, WindowsEventCodes.TRANSFER_ERROR);

            }

        }
        
        /// <summary>
        /// Sends the backlog through a filter that lets a file pass only while its content still
        /// matches the hash recorded by HashStore. Any other result logs a security warning and
        /// makes CloudClient delete the file. Returns true whatever happened, and does nothing
        /// before a client exists.
        /// </summary>
        public bool FlushFailedFiles()
        {
            LOG.Warn("Attempting to upload retry-later files...");

            _cloudClient?.FlushFailedFiles(_container, file =>
                                                      {
                                                          var result = HashStore.Instance.Validate(file);

                                                          if (result != HashStore.HashMatchingResult.OK)
                                                          {
                                                              var exception = string.Format("-- SECURITY WARNING -- Backlog file {0} has been tampered with, won't be uploaded -- Result : '{1}'", file, result);
                                                              LOG.Error(exception);
                                                              _logManager.LogWindowsEventWarning(exception, WindowsEventCodes.RETRY_FILE_TAMPERED);
                                                              return false;
                                                          }

                                                          return true;
                                                      });

            return true;
        }

        /// <summary>
        /// Returns false without trying when Connect has not succeeded. On success it also flushes
        /// the backlog, so a working connection drains earlier failures. On failure the client has
        /// already filed the file into a retry folder, and the hash of that copy is recorded so the
        /// later check does not reject it as tampered.
        /// </summary>
        public bool UploadFile(FileInfo fileToUpload, bool uploadingMonitorData = false)
        {
            if (!_connected)
            {
                LOG.Warn("Not connected yet, call Connect() before");
                return false;
            }

            if (_cloudClient == null)
            {
                return false;
            }

            FileInfo fileDestination;

            if (_cloudClient.UploadFile(_container, fileToUpload, out fileDestination, 5, false, uploadingMonitorData))
            {
                LOG.Warn(string.Format("Uploaded file {0}", fileToUpload));

                FlushFailedFiles();

                return true;
            }

            LOG.Error(string.Format("File failed to upload: {0}", fileToUpload));
            HashStore.Instance.UpdateHash(fileDestination.FullName);

            return false;
        }

        /// <summary>
        /// Deletes every backlog file without sending or validating it.
        /// </summary>
        public void ClearBacklog()
        {
            LOG.Info("Clearing backlog...");
            foreach (var file in _manager.BacklogFiles)
            {
                LOG.DebugFormat("Deleting file {0} from the backlog", file);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Copies the file into retry-later and records its hash, which FlushFailedFiles later
        /// requires to match; a failed copy is logged and reported to the event log.
        /// </summary>
        public void AddToBacklog(FileInfo fileToAdd)
        {
            if (_manager.CopyToRetryLater(fileToAdd.FullName, out var fileCreated, false))
            {
                HashStore.Instance.UpdateHash(fileCreated.FullName);
                LOG.InfoFormat("File '{0}' added to backlog", fileToAdd.Name);
            }
            else
            {
                var warningMessage = string.Format("Unable to add file '{0}' to backlog", fileToAdd.Name);
                LOG.Warn(warningMessage);
                _logManager.LogWindowsEventWarning(warningMessage, WindowsEventCodes.ERROR_COPYING_FILE);
            }
        }
    }
}
