using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The library's configuration: one flat JSON object whose names are the full dotted keys
    /// ("transfer.stop", "general.backlogSizeMB", "providers"...). TaConfiguration.json in the common
    /// data folder wins over the default file shipped beside the library. Read on every call, so a
    /// changed file takes effect at once; a missing key reads as null.
    /// </summary>
    public sealed class TaConfigurationFile
    {
        public const string FileName = "TaConfiguration.json";

        public static TaConfigurationFile Instance { get; } = new TaConfigurationFile();

        private JObject Load()
        {
            var file = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, FileName);
            if (!File.Exists(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(TaConfigurationFile).Assembly.Location), FileName);
            }
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        private JToken Read(string key)
        {
            var value = Load()[key];
            return value == null || value.Type == JTokenType.Null ? null : value;
        }

        public string ReadString(string key)
        {
            return Read(key)?.ToString();
        }

        public bool? ReadBool(string key)
        {
            return Read(key)?.ToObject<bool>();
        }

        public int? ReadInt(string key)
        {
            return Read(key)?.ToObject<int>();
        }

        public float? ReadFloat(string key)
        {
            return Read(key)?.ToObject<float>();
        }

        public List<T> ReadList<T>(string key)
        {
            return Read(key)?.ToObject<List<T>>();
        }

        public object ReadObject(string key)
        {
            return Read(key);
        }
    }
}
