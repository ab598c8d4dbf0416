/*
 * Keeps a fixed set of working folders and logs under the transfer interface folder and moves or
 * copies files into them. The constructor creates every missing folder and file. It then gives the
 * uploaded, retry-later and retry-monitor-later folders each a FolderSizeManager with the same
 * megabyte cap; the malformed and size-exceeded folders have no cap. Each capped copy method first
 * has its manager delete the oldest files until the incoming file fits. CopyFile then writes the
 * file under its own name, or a UTC-timestamped name on a clash. Copy methods report failure by
 * returning false instead of throwing.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    public class FolderManager
    {
        private const float DEFAULT_BACKLOG_SIZE = 500f;
        private const string INVOKER_APPLICATION_FOLDER_FORMAT = "{0}_{1}";
        private const string DATE_FORMAT = "yyyy-MM-dd-HH-mm-ss-ff";

        public static readonly string FOLDER_UPLOADED = "uploaded";
        public static readonly string FOLDER_RETRY_LATER = "retry-later";
        public static readonly string FOLDER_RETRY_MONITOR_LATER = "retry-monitor-later";
        public static readonly string FOLDER_SIZE_EXCEEDED = "size-exceeded";
        public static readonly string FOLDER_MALFORMED = "malformed";
        public static readonly string FOLDER_LOGS = "logs";

        public static readonly string LOG_UPLOADED = "uploaded_files.log";
        public static readonly string LOG_FAILED = "failed_files.log";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderManager));

        private DirectoryInfo _baseFolder;
        private DirectoryInfo _uploadedFolder;
        private DirectoryInfo _retryLaterFolder;
        private DirectoryInfo _retryMonitorLaterFolder;
        private DirectoryInfo _sizeExceededFolder;
        private DirectoryInfo _malformedFolder;
        private DirectoryInfo _logsFolder;
        private FileInfo _uploadedFilesLog;
        private FileInfo _failedFilesLog;
        private FileInfo _currentUploadsListFile;
        public FileInfo CurrentUploadsFile { get { return _currentUploadsListFile; } }
        /// <summary>
        /// Formatted once in the constructor with the caller type's name, so a caller type named
        /// Uploader gives current_uploads_Uploader.tmp and each caller type gets its own file in
        /// the logs folder.
        /// </summary>
        private string TMP_CURRENT_UPLOADS_FILE = "current_uploads_{0}.tmp";

        private FolderSizeManager _backlogSizeManager;
        private FolderSizeManager _uploadedSizeManager;
        private FolderSizeManager _retryMonitorSizeManager;

        public enum LogType
        {
            UPLOADED = 0,
            FAILED = 1
        }
        /// <summary>
        /// Order matters here. The logs folder is created before the log files, because
        /// FileInfo.Create does not create missing directories, and every folder exists before the
        /// size managers measure it.
        /// </summary>
        public FolderManager(Type callerType)
        {
            TMP_CURRENT_UPLOADS_FILE = string.Format(TMP_CURRENT_UPLOADS_FILE, callerType.Name);

            _baseFolder = new DirectoryInfo(TouchpointAnalyticsClientConstants.TransferInterfaceFolder);

            if (!_baseFolder.Exists)
            {
                _baseFolder.Create();
            }

            _uploadedFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_UPLOADED));

            if (!_uploadedFolder.Exists)
            {
                _uploadedFolder.Create();
            }

            _retryLaterFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_RETRY_LATER));

            if (!_retryLaterFolder.Exists)
            {
                _retryLaterFolder.Create();
            }

            _retryMonitorLaterFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_RETRY_MONITOR_LATER));

            if (!_retryMonitorLaterFolder.Exists)
            {
                _retryMonitorLaterFolder.Create();
            }

            _logsFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_LOGS));

            if (!_logsFolder.Exists)
            {
                _logsFolder.Create();
            }

            _malformedFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_MALFORMED));

            if (!_malformedFolder.Exists)
            {
                _malformedFolder.Create();
            }

            _sizeExceededFolder = new DirectoryInfo(Path.Combine(_baseFolder.FullName, FOLDER_SIZE_EXCEEDED));

            if (!_sizeExceededFolder.Exists)
            {
                _sizeExceededFolder.Create();
            }

            _uploadedFilesLog = new FileInfo(Path.Combine(_logsFolder.FullName, LOG_UPLOADED));

            if (!_uploadedFilesLog.Exists)
            {
                // Create returns an open FileStream. Closing it at once releases the handle so
                // later AppendText calls can open the file.
                _uploadedFilesLog.Create().Close();
            }

            _failedFilesLog = new FileInfo(Path.Combine(_logsFolder.FullName, LOG_FAILED));

            if (!_failedFilesLog.Exists)
            {
                _failedFilesLog.Create().Close();
            }

            _currentUploadsListFile = new FileInfo(Path.Combine(_logsFolder.FullName, TMP_CURRENT_UPLOADS_FILE));

            if (!_currentUploadsListFile.Exists)
            {
                _currentUploadsListFile.Create().Close();
            }

            // Backlog size is in megabytes and defaults to 500 when the setting is missing; the
            // same limit is applied separately to the retry-later, retry-monitor and uploaded folders.
            float maxCapacity = Commons.Configuration.TaConfigurationFile.Instance.ReadFloat("general.backlogSizeMB") ?? DEFAULT_BACKLOG_SIZE;
            // Each size manager trims its folder at construction, so creating a FolderManager can
            // delete the oldest files from these folders.
            _backlogSizeManager = new FolderSizeManager(_retryLaterFolder, maxCapacity);
            _uploadedSizeManager = new FolderSizeManager(_uploadedFolder, maxCapacity);
            _retryMonitorSizeManager = new FolderSizeManager(_retryMonitorLaterFolder, maxCapacity);
        }

        /// <summary>
        /// Frees space in the uploaded folder first, then copies or moves the file there. Returns
        /// false when an exception is thrown or the copy or move fails.
        /// </summary>
        public bool CopyToUploaded(string filePath, out FileInfo destinationFile, bool moveInstead = false)
        {
            FileInfo file = new FileInfo(filePath);
            try
            {
                // Files deleted here are not restored if the copy that follows fails.
                _uploadedSizeManager.MakeRoomFor(file);
                // destinationFile is null only when an exception reaches the catch below. When
                // CopyFile itself returns false, it still holds the intended target path.
                return CopyFile(_uploadedFolder, file, moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                destinationFile = null;
                return false;
            }
        }

        /// <summary>
        /// Overload that discards the destination path.
        /// </summary>
        public bool CopyToUploaded(string filePath, bool moveInstead = false)
        {
            FileInfo destinationFile;
            return CopyToUploaded(filePath, out destinationFile, moveInstead);
        }

        /// <summary>
        /// Same contract as CopyToUploaded, but space is freed in the retry-later folder under the
        /// backlog size manager.
        /// </summary>
        public bool CopyToRetryLater(string filePath, out FileInfo destinationFile, bool moveInstead = false)
        {
            FileInfo file = new FileInfo(filePath);
            try
            {
                _backlogSizeManager.MakeRoomFor(file);
                return CopyFile(_retryLaterFolder, file, moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                destinationFile = null;
                return false;
            }
        }

        /// <summary>
        /// Same contract as CopyToRetryLater, but limited by the retry-monitor size manager.
        /// </summary>
        public bool CopyToRetryMonitorLater(string filePath, out FileInfo destinationFile, bool moveInstead = false)
        {
            FileInfo file = new FileInfo(filePath);
            try
            {
                _retryMonitorSizeManager.MakeRoomFor(file);
                return CopyFile(_retryMonitorLaterFolder, file, moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                destinationFile = null;
                return false;
            }
        }

        public bool CopyToRetryLater(string filePath, bool moveInstead = false)
        {
            FileInfo destinationFile;
            return CopyToRetryLater(filePath, out destinationFile, moveInstead);
        }

        /// <summary>
        /// No size manager applies, so nothing is deleted from the malformed folder to make room.
        /// </summary>
        public bool CopyToMalformed(string filePath, bool moveInstead = false)
        {
            try
            {
                FileInfo destinationFile;
                return CopyFile(_malformedFolder, new FileInfo(filePath), moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Like CopyToMalformed, with no size limit on the size-exceeded folder.
        /// </summary>
        public bool CopyToSizeExceeded(string filePath, bool moveInstead = false)
        {
            try
            {
                FileInfo destinationFile;
                return CopyFile(_sizeExceededFolder, new FileInfo(filePath), moveInstead, out destinationFile);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the chosen log, appends one line and closes it on every call, so no handle stays
        /// open between writes. Any failure means nothing is written and no exception escapes.
        /// </summary>
        public void WriteToLog(LogType log, string message)
        {
            try
            {
                // We recreate in case there was a problem during creation of the Uploaded Folder Manager.
                // We try to prevent crashes in any case.
                if (!_uploadedFilesLog.Directory.Exists)
                {
                    _uploadedFilesLog.Directory.Create();
                }

                if (!_failedFilesLog.Directory.Exists)
                {
                    _failedFilesLog.Directory.Create();
                }

                StreamWriter logFile = null;
                switch (log)
                {
                    case LogType.UPLOADED:
                        // AppendText creates the file again if it was deleted after construction.
                        logFile = _uploadedFilesLog.AppendText();
                        break;
                    case LogType.FAILED:
                        logFile = _failedFilesLog.AppendText();
                        break;
                    default:
                        return;
                }

                try
                {
                    logFile.WriteLine(message);
                }
                finally
                {
                    logFile.Close();
                }
            }
            catch
            {
                // Fail silently.
            }
        }

        /// <summary>
        /// Compares by file name only, so any same-named file already in the target folder counts
        /// as a clash.
        /// </summary>
        private bool ExistsInFolder(DirectoryInfo folder, FileInfo file)
        {
            return File.Exists(Path.Combine(folder.FullName, file.Name));
        }

        /// <summary>
        /// Picks a free name and sets the out path before trying, then copies or moves without
        /// overwriting. A move removes the source only on success. Any IO error, including a target
        /// that still exists after renaming, returns false.
        /// </summary>
        private bool CopyFile(DirectoryInfo targetFolder, FileInfo sourceFile, bool moveInstead, out FileInfo actualDestinationFile)
        {
            string newFileName = sourceFile.Name;
            if (ExistsInFolder(targetFolder, sourceFile))
            {
                newFileName = FixConflictingFileName(newFileName);
            }

            string newFullPath = Path.Combine(targetFolder.FullName, newFileName);
            actualDestinationFile = new FileInfo(newFullPath);

            try
            {
                if (moveInstead)
                {
                    sourceFile.MoveTo(newFullPath);
                }
                else
                {
                    sourceFile.CopyTo(newFullPath);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Add timestamp to avoid duplicated names in UPLOADED folder
        /// </summary>
        private string FixConflictingFileName(string fileBaseName)
        {
            // For example, data.json becomes data_ followed by the UTC time in DATE_FORMAT, then
            // .json. The new name is not checked again, so two clashes in the same hundredth of a
            // second produce the same name and the second copy fails in CopyFile.
            string timestamp = string.Format("_{0}{1}", DateTime.UtcNow.ToString(DATE_FORMAT), Path.GetExtension(fileBaseName));

            return Path.GetFileNameWithoutExtension(fileBaseName) + timestamp;
        }

        /// <summary>
        /// Read from disk on each access. Returns the full paths of the top-level files in
        /// retry-later, in no guaranteed order.
        /// </summary>
        public string[] BacklogFiles
        {
            get
            {
                return Directory.GetFiles(_retryLaterFolder.FullName);
            }
        }
    }

    /// <summary>
    /// Caps the total byte size of the top-level files in one folder. It trims the folder once when
    /// constructed and again on each MakeRoomFor, deleting the files with the oldest CreationTime
    /// first.
    /// </summary>
    internal class FolderSizeManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderSizeManager));

        private long _maxSize = 0;
        private const int OFFSET = 0;
        private DirectoryInfo _folder;

        /// <summary>
        /// Sums the lengths of top-level files only; subfolders are ignored. The File.Exists check
        /// skips files removed between listing and measuring. Any other exception returns the sum
        /// reached so far, which is zero if listing failed.
        /// </summary>
        public static long CalculateFolderSize(string folder)
        {
            long folderSize = 0L;
            try
            {
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        if (File.Exists(file))
                        {
                            FileInfo info = new FileInfo(file);
                            folderSize += info.Length;
                        }
                    }
                }
            }

            catch (Exception)
            {
            }

            return folderSize;
        }

        public FolderSizeManager(DirectoryInfo folder, float maxSize)
        {
            _folder = folder;
            // Converted once, so the cap stays fixed for the life of this instance.
            _maxSize = MegabytesToBytes(maxSize);
            LOG.DebugFormat("Initializing size manager for folder {0} with capacity {1}kb", folder.FullName, _maxSize / 1024);
            ShrinkIfNeeded();
        }

        public void MakeRoomFor(FileInfo file)
        {
            // file.Length throws when the source file does not exist. That exception reaches the
            // CopyTo* callers, which return false.
            long currentSize = CalculateCurrentSize();
            LOG.DebugFormat("Making room if needed for a {0}kb file. Current capacity: {1}kb/{2}kb", file.Length/1024, currentSize/1024, _maxSize/1024);
            // Zero or negative means the file already fits; e.g. limit 100, used 90 and a 10-byte
            // file give 0.
            long requiredSpace = file.Length - (_maxSize - currentSize);
            if (requiredSpace <= 0)
            {
                return;
            }
            LOG.DebugFormat("Need an extra {0}kb", requiredSpace/1024);

            // Deletes oldest first until the running deficit drops to zero. Exceptions from
            // Delete are not caught here; they reach the CopyTo* callers, which then return false.
            foreach (FileInfo fileInfo in ContainedFiles())
            {
                LOG.InfoFormat("Deleting a {0}kb file from {1:dd/MM/yy H:mm:ss} to make room for the new one", fileInfo.Length/1024, fileInfo.CreationTime);
                // Worked case: limit 100, used 90 and incoming 30 need 20. Deleting an oldest file
                // of 15 leaves 5, the next file of 10 leaves -5, and the loop stops. An incoming
                // file larger than the whole limit empties the folder, and the copy still goes
                // ahead.
                requiredSpace -= fileInfo.Length;
                fileInfo.Delete();
                if (requiredSpace <= 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 500 MB gives 500 × 1024 × 1024 = 524,288,000 bytes. Ceiling rounds a fractional byte
        /// count up, so 0.5 gives 524,288.
        /// </summary>
        private long MegabytesToBytes(float megabytes)
        {
            return (long)Math.Ceiling(megabytes * 1024 * 1024);
        }

        private long CalculateCurrentSize()
        {
            return CalculateFolderSize(_folder.FullName);
        }

        /// <summary>
        /// Returns files oldest first by CreationTime, or newest first when newerFirst is set. Any
        /// listing error returns an empty array, so callers delete nothing.
        /// </summary>
        private FileInfo[] ContainedFiles(bool newerFirst = false)
        {
            FileInfo[] sortedFiles = new FileInfo[0];

            // Exists is cached from before the folder was created by FolderManager; read it anew.
            _folder.Refresh();
            if (!_folder.Exists)
            {
                return sortedFiles;
            }
            try
            {
                sortedFiles = _folder.GetFiles().OrderBy(p => p.CreationTime).ToArray();
                if (newerFirst)
                {
                    sortedFiles = sortedFiles.Reverse().ToArray();
                }
            }
            catch (Exception)
            {
            }
            
            return sortedFiles;
        }

        /// <summary>
        /// Called from the constructor. All exceptions are swallowed, so a folder that cannot be
        /// measured or trimmed never stops construction.
        /// </summary>
        private void ShrinkIfNeeded()
        {
            try
            {
                long extraSpace = CalculateCurrentSize() - _maxSize;
                if (extraSpace < 0)
                {
                    return;
                }
                LOG.WarnFormat("Directory is above current maximum capacity by {0}kb, shrinking it", extraSpace / 1024);
                FileInfo[] files = ContainedFiles();
                // Deletes oldest first until the excess turns negative, meaning the folder is
                // strictly under the cap. For cap 100, used 130 and files of 20 and 15: after 20
                // the excess is 10, after 15 it is -5, and the next pass breaks.
                foreach (FileInfo fileInfo in files)
                {
                    try
                    {
                        LOG.InfoFormat("Deleting a {0}kb file from {1:dd/MM/yy H:mm:ss} to be under the limit of {2}kb", fileInfo.Length / 1024, fileInfo.CreationTime, _maxSize / 1024);
                        if (extraSpace < 0)
                        {
                            break;
                        }
                        extraSpace -= fileInfo.Length;
                        fileInfo.Delete();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
