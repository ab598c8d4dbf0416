using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A list of items kept in a file, one encrypted JSON item per line. Appending records the
    /// file's hash; when the file would pass maxFileSize its oldest half is dropped first.
    /// </summary>
    public class SerializedCache
    {
        private readonly Type _itemType;
        private readonly int _maxFileSize;

        public SerializedCache(string path, Type itemType, string identifier, int maxFileSize)
        {
            BackingFile = new FileInfo(path);
            _itemType = itemType;
            _maxFileSize = maxFileSize;
            DeserealizedList = new List<object>();
        }

        public FileInfo BackingFile { get; private set; }

        public IList DeserealizedList { get; private set; }

        /// <summary>Reads the items; with validateHash a file whose hash does not match reads as empty.</summary>
        public void LoadFromFile(bool validateHash)
        {
            DeserealizedList = new List<object>();
            BackingFile.Refresh();
            if (!BackingFile.Exists || (validateHash && HashStore.Instance.Validate(BackingFile.FullName) != HashStore.HashMatchingResult.OK))
            {
                return;
            }
            foreach (var line in File.ReadAllLines(BackingFile.FullName).Where(line => line.Length > 0))
            {
                DeserealizedList.Add(JsonConvert.DeserializeObject(CryptoUtils.DecryptString(line), _itemType));
            }
        }

        public void AppendToFile(IList items)
        {
            lock (string.Intern(BackingFile.FullName))
            {
                BackingFile.Directory.Create();
                var lines = items.Cast<object>().Select(item => CryptoUtils.EncryptString(JsonConvert.SerializeObject(item))).ToList();
                BackingFile.Refresh();
                if (BackingFile.Exists && BackingFile.Length + lines.Sum(line => line.Length + 2) > _maxFileSize)
                {
                    var kept = File.ReadAllLines(BackingFile.FullName);
                    File.WriteAllLines(BackingFile.FullName, kept.Skip(kept.Length / 2));
                }
                File.AppendAllLines(BackingFile.FullName, lines);
                HashStore.Instance.UpdateHash(BackingFile.FullName);
            }
        }
    }
}
