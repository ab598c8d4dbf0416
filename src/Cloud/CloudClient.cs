/*
 * Runs the shared upload workflow for cloud clients: subclasses supply listing, existence checks,
 * deletion and the raw transfer. This base class sanitizes remote names, avoids overwriting remote
 * files, and afterwards files each local copy into the uploaded, retry-later or monitor retry
 * folder through a FolderManager built for the concrete client type. A text list of
 * "container|name" lines, guarded by a mutex, records transfers in progress so that DoCleanup can
 * delete their partial remote copies. FlushFailedFiles re-sends the retry-later backlog.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public abstract class CloudClient : IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudClient));

        /// <summary>
        /// Equals 512 × 1024 × 1024; MaxSize returns it unless a subclass overrides the property.
        /// </summary>
        protected const int MAX_SIZE = 536870912;

        protected const string ONGOING_FOLDER = "ongoing";

        protected const string DATE_FORMAT_STRING = "{0:yyyy-MM-dd-HH-mm-ss-fff}";

        protected FolderManager _folderManager;

        /// <summary>
        /// Holds one "container|remoteFileName" line per transfer in progress, read and rewritten
        /// under _currentUploadsFileLock.
        /// </summary>
        protected FileInfo _currentUploadsListFile;

        /// <summary>
        /// Unnamed, so it coordinates only the threads that use this same instance.
        /// </summary>
        protected Mutex _currentUploadsFileLock;

        protected CloudClient()
        {
            _folderManager = new FolderManager(GetType());
            _currentUploadsListFile = _folderManager.CurrentUploadsFile;
            _currentUploadsFileLock = new Mutex();

        }

        public abstract List<String> ListContainers();

        public abstract List<String> ListFiles(string container);

        public abstract bool DeleteFile(string container, string fileName, bool wasOngoing = false);

        public abstract bool RenameFile(string sourcePath, string destPath);
        
        public abstract bool FileExists(string container, string fileName);

        /// <summary>
        /// Receives a name that is already sanitized and does not collide; its result decides
        /// whether UploadFile files the local copy as uploaded or as retry-later.
        /// </summary>
        protected abstract bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload, int retries);

        public virtual int MaxSize
        {
            get
            {
                return MAX_SIZE;
            }
        }
        
        public FolderManager FolderManager
        {
            get { return _folderManager; }
        }
        
        public bool CompressPayload
        {
            get; set;
        }
        
        /// <summary>
        /// On success the local file is copied, or moved, to the uploaded folder. On failure it
        /// goes to the retry-later folder or, for monitor data, to the monitor retry folder, and
        /// fileDestination reports where it ended. If the sanitized name already exists remotely, a
        /// UTC timestamp is inserted before the original extension: with an existing
        /// "Cafe_menu_1.txt", the file is sent as "Cafe_menu_1_" + timestamp + ".txt".
        /// </summary>
        public bool UploadFile(string container, FileInfo fileToUpload, out FileInfo fileDestination, int tries = 5, bool moveInsteadOfCopying = false, bool uploadingMonitorData = false)
        {
            var remoteFileName = GetSafeUri(Path.GetFileName(fileToUpload.FullName));
            LOG.DebugFormat("Entering upload file. [{0}] -> [{1}]", remoteFileName, container);
            if (FileExists(container, remoteFileName))
            {
                remoteFileName = Path.GetFileNameWithoutExtension(remoteFileName)+"_" + string.Format(DATE_FORMAT_STRING, DateTime.UtcNow) + fileToUpload.Extension;
                LOG.DebugFormat("Renaming file to {0}", remoteFileName);
            }

            LOG.DebugFormat("Starting upload...");
            var success = InternalUploadFile(container, remoteFileName, fileToUpload, HttpHandler.MaxExponentialRetry);
            if (success)
            {
                LOG.Debug(string.Format("Copying file [{0}] to uploaded files folder", fileToUpload.FullName));
                _folderManager.CopyToUploaded(fileToUpload.FullName, out fileDestination, moveInsteadOfCopying);
                LOG.Debug(string.Format("Success! File [{0}] copied to uploaded files folder", fileToUpload.FullName));
            }
            else
            {
                if (!uploadingMonitorData)
                {
                    fileDestination = AddToRetryLaterFolder(fileToUpload.FullName);
                }
                else
                {
                    fileDestination = AddToRetryMonitorLaterFolder(fileToUpload.FullName);
                }
            }
            
            var msg = success ? FolderManager.LogType.UPLOADED : FolderManager.LogType.FAILED;
            // Each attempt, successful or not, appends one line with the UTC time and the local
            // path.
            _folderManager.WriteToLog(msg, string.Format("[{0:yyyy-MM-dd H:mm:ss} UTC] {1}", DateTime.UtcNow, fileToUpload.FullName));
            return success;
        }

        public bool UploadFile(string container, FileInfo fileToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            return UploadFile(container, fileToUpload, out _, tries, moveInsteadOfCopying);
        }
        
        /// <summary>
        /// Stops trying at the first failure: that file and every later valid file are copied to
        /// retry-later without being sent. Malformed or missing paths are skipped and do not count
        /// as failures. Example: for [a, missing, b, c] where b fails, a is sent, missing is
        /// skipped, b and c go to retry-later, and false is returned.
        /// </summary>
        public bool UploadMultipleFiles(string container, List<string> listToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            ConnectionType connectiontype = ConnectionBuilder.GetConnectionType(this);

            if (!ListContainers().Contains(container))
            {
                LOG.ErrorFormat("Container [{0}] doesn't exist on [{1}]", container, connectiontype.ToString());
                return false;
            }

            var haveToResend = false;

            foreach (var file in listToUpload)
            {
                if (IsInvalidFile(file))
                    continue;
                
                if (haveToResend)
                {
                    LOG.WarnFormat("Collecting file [{0}] to resend later", file);
                    FolderManager.CopyToRetryLater(file, false);
                    continue;
                }

                LOG.Info("Attempting to send [" + file + "]");
                if (SendFile(file, container))
                {
                    LOG.Info("[" + file + "] successfully sent.");
                    continue;
                }
                
                haveToResend = true;
                
                LOG.Error("FAILED sending [" + file + "]");
                FolderManager.CopyToRetryLater(file, false);
                LOG.WarnFormat("Collected file [{0}] to resend later", file);
                LOG.WarnFormat("WARNING: All remaining files will be handled for later retransmission");
            }

            return !haveToResend; //upload is considered successful only if there is NO problems
        }

        /// <summary>
        /// A path that cannot be made absolute counts as a failed send.
        /// </summary>
        private bool SendFile(string fileName, string targetContainer)
        {
            try
            {
                fileName = Path.GetFullPath(fileName);
            }
            catch (Exception ex)
            {
                LOG.Error("Exception when resolving remote file name for [" + fileName + "]", ex);
                return false;
            }

            return UploadFile(targetContainer, new FileInfo(fileName));
        }
        
        private bool IsInvalidFile(string filePath)
        {
            try
            {
                filePath = Path.GetFullPath(filePath);
            }
            catch (Exception)
            {
                LOG.WarnFormat("File name is invalid: [{0}]", filePath);
                return true; //file name is invalid
            }

            if (!File.Exists(filePath))
            {
                LOG.WarnFormat("File [{0}] doesn't exist", filePath);
                return true; //the file doesn't exist
            }

            return false; //file has a valid name and exists
        }
        
        /// <summary>
        /// Decomposes the text to Unicode form D so that accents become separate marks, drops those
        /// marks, turns space separators into '_', recomposes, then removes everything except ASCII
        /// letters, digits, '.' and '_'. Example: "Café menu (1).txt" becomes "Cafe_menu_(1).txt"
        /// after the loop and "Cafe_menu_1.txt" after the regex. A name made only of other
        /// characters ends up empty.
        /// </summary>
        protected string GetSafeUri(string text)
        {
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var output = new StringBuilder();

            foreach (var c in normalizedString)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc == UnicodeCategory.SpaceSeparator)
                {
                    output.Append("_");
                }
                else if (uc != UnicodeCategory.NonSpacingMark)
                {
                    output.Append(c);
                }
            }

            var cleanText = output.ToString().Normalize(NormalizationForm.FormC);
            const string REGEX = @"[^a-zA-Z0-9\._]";
            return Regex.Replace(cleanText, REGEX, "");
        }
        
        /// <summary>
        /// A WebException becomes a plain Exception that carries its status and message and keeps
        /// the original as InnerException; any error response is closed first so its connection is
        /// released.
        /// </summary>
        protected HttpWebResponse GetResponseFromRequest(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                e.Response?.Close();
                throw new Exception(string.Format("Error while executing a request. Server returned '{0}' with message: {1}", e.Status, e.Message), e);
            }
        }
        
        /// <summary>
        /// Closes the response on every path, including when reading throws; a response without a
        /// stream yields an empty string.
        /// </summary>
        protected string ReadContentFromResponse(HttpWebResponse response)
        {
            if (response.GetResponseStream() == null)
            {
                response.Close();
                return "";
            }

            string result;
            try
            {
                result = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            finally
            {
                response.Close();
            }

            return result;
        }
        
        /// <summary>
        /// The duplicate check and the append run under one mutex, so two threads cannot both add
        /// the same line, and the early return still releases the mutex in finally. Errors, such as
        /// a missing list file, are only logged, so DoCleanup will not see that entry. Example:
        /// "c1" and "a.json" give the line "c1|a.json".
        /// </summary>
        protected void AddToCurrentUploads(string container, string remoteFileName)
        {
            var content = container + "|" + remoteFileName;

            try
            {
                _currentUploadsFileLock.WaitOne();

                //try to find it in the list and skip if our fileinfo is already there
                using (var reader = _currentUploadsListFile.OpenText())
                {
                    string rline;
                    while ((rline = reader.ReadLine()) != null)
                    {
                        if (rline == content) return;
                    }
                }

                //DIDN'T find it in the file, so add it
                using (var sw = new StreamWriter(_currentUploadsListFile.FullName, true))
                {
                    sw.WriteLine(content);
                }
            }
            catch (Exception ex)
            {
                LOG.WarnFormat("Couldn't add {0} to the current uploads file:\n{1}", content, ex.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// Drops every line equal to the entry and rewrites the rest in their original order; doing
        /// both the read and the rewrite under one lock keeps a concurrent AddToCurrentUploads from
        /// being lost between them.
        /// </summary>
        protected void RemoveFromCurrentUploads(string container, string remoteFileName)
        {
            var content = container + "|" + remoteFileName;

            try
            {
                _currentUploadsFileLock.WaitOne();

                //get all lines and skip the entry we're doing since files can't be resumed anymore
                var current_lines = new List<string>();
                using (var sr = new StreamReader(_currentUploadsListFile.FullName))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line != content)
                            current_lines.Add(line);
                    }
                }

                using (var sl = new StreamWriter(_currentUploadsListFile.FullName))
                {
                    foreach (var chLine in current_lines)
                    {
                        sl.WriteLine(chLine);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.WarnFormat("Couldn't remove {0} from the current uploads file:\n{1}", content, ex.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// All lines are read up front because RemoveFromCurrentUploads rewrites the file inside
        /// the loop. Each remote copy is deleted with the ongoing flag before its line is removed;
        /// sanitized names cannot contain '|', so the split yields the container and the name.
        /// </summary>
        protected void DoCleanup()
        {
            var entries = File.ReadAllLines(_currentUploadsListFile.FullName).ToList();
            foreach (var line in entries)
            {
                var sp = line.Split('|');
                DeleteFile(sp[0], sp[1], true);

                RemoveFromCurrentUploads(sp[0], sp[1]);
            }
        }
        
        /// <summary>
        /// A path that already contains the retry-later folder name is returned unchanged, so a
        /// backlog file that fails again in FlushFailedFiles is not copied a second time.
        /// </summary>
        public FileInfo AddToRetryLaterFolder(string filePath)
        {
            if (filePath.Contains(FolderManager.FOLDER_RETRY_LATER))
            {
                return new FileInfo(filePath);
            }

            LOG.Warn("Adding file: "+filePath+" to retry-later folder");

            FileInfo fileCreated;
            _folderManager.CopyToRetryLater(filePath, out fileCreated, false);
            return fileCreated;
        }
        
        /// <summary>
        /// A file that already sits directly in the monitor retry folder, judged by the parent
        /// directory's string form, is renamed there to a fresh "MonitorData_" + timestamp +
        /// ".json" name; any other file is copied into that folder.
        /// </summary>
        public FileInfo AddToRetryMonitorLaterFolder(string filePath)
        {
            FileInfo fileCreated;
            var directory = new DirectoryInfo(filePath);
            if (directory.Parent != null 
                && Convert.ToString(directory.Parent).Equals(FolderManager.FOLDER_RETRY_MONITOR_LATER))
            {
                fileCreated = new FileInfo(Path.Combine(directory.Parent.FullName, "MonitorData_" + TimeUtils.UtcNowTimestamp() + ".json"));
                directory.MoveTo(fileCreated.FullName);
                return fileCreated;
            }

            _folderManager.CopyToRetryMonitorLater(filePath, out fileCreated, false);
            return fileCreated;
        }
        
        /// <summary>
        /// Sent files are moved into the uploaded folder, and files rejected by the filter are
        /// deleted without being sent; a null filter sends all of them. The first failed upload
        /// returns false at once, leaving that file and the remaining ones in the backlog for the
        /// next flush.
        /// </summary>
        public bool FlushFailedFiles(string container, Func<string, bool> filterFunction = null)
        {
            foreach (var file in _folderManager.BacklogFiles)
            {
                if (File.Exists(file))
                {
                    if (filterFunction != null && !filterFunction(file))
                    {
                        LOG.Warn("Retry-later file is filtered, deleting: " + file);
                        File.Delete(file);
                    }
                    else if (!UploadFile(container, new FileInfo(file), 1, true))
                    {
                        LOG.Warn("Failed to upload retry-later file: " + file);
                        return false;
                    }

                }
            }
            return true;
        }
        
        /// <summary>
        /// Puts each valid path in the backlog without an upload attempt; invalid or missing paths
        /// are skipped.
        /// </summary>
        public void MoveMultipleFilesToBacklog(List<string> fileList)
        {
            foreach (var file in fileList)
            {
                if (IsInvalidFile(file))
                    continue;

                AddToRetryLaterFolder(file);
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _currentUploadsFileLock.Close();
            _currentUploadsFileLock = null;
        }

        public abstract bool HasConnectivity();
    }
}
