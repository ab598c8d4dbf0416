/*
 * Records a Base64 SHA-256 digest for each file the library writes, keyed by full path in one JSON
 * file, and later compares a file's current digest with the recorded one. UpdateHash is meant to
 * run after a file is written and Validate before it is read. Both reread the store from disk
 * under one lock, so calls on the shared instance do not overlap within the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Keeps the SHA-256 of every file the library writes (full path to hash, in hashes.json in the
    /// common data folder), so a file changed by someone else is seen before it is read or sent.
    /// </summary>
    public sealed class HashStore
    {
        /// <summary>
        /// NOT_FOUND covers both a missing file and a file that was never recorded.
        /// </summary>
        public enum HashMatchingResult
        {
            OK,
            MODIFIED,
            NOT_FOUND
        }

        public static HashStore Instance { get; } = new HashStore();

        private readonly object _lock = new object();

        private static string StorePath
        {
            get { return Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "hashes.json"); }
        }

        private static string ComputeHash(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
            {
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        private static Dictionary<string, string> Load()
        {
            // A store holding JSON null deserializes to null and is treated as empty. A malformed
            // store throws instead.
            return File.Exists(StorePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public void UpdateHash(string file)
        {
            lock (_lock)
            {
                var hashes = Load();
                // The full path is the key, so a relative path and an absolute path to the same
                // file share one entry. A later update replaces the earlier digest.
                hashes[Path.GetFullPath(file)] = ComputeHash(file);
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                // The whole map is rewritten on each update, read-modify-write, which is why the
                // lock must cover Load as well.
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(hashes));
            }
        }

        public HashMatchingResult Validate(string file)
        {
            lock (_lock)
            {
                string stored;
                // Existence is checked first, so a deleted file gives NOT_FOUND rather than an
                // exception from ComputeHash.
                if (!File.Exists(file) || !Load().TryGetValue(Path.GetFullPath(file), out stored))
                {
                    return HashMatchingResult.NOT_FOUND;
                }
                return stored == ComputeHash(file) ? HashMatchingResult.OK : HashMatchingResult.MODIFIED;
            }
        }
    }
}
