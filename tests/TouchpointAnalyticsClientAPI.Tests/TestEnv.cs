using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.API.Tests
{
    /// <summary>
    /// Points the library's common data folder at one temp folder for the whole test run (before any
    /// library type is touched) and lets a test set configuration keys in the file the library reads.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string DataRoot;

        static TestEnv()
        {
            DataRoot = Path.Combine(Path.GetTempPath(), "ta-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("TA_COMMON_DATA_FOLDER", DataRoot);
        }

        public static string Init() => DataRoot;

        /// <summary>Writes the configuration file from the shipped default with the given dotted keys replaced.</summary>
        public static void Config(params (string Key, object Value)[] values)
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaConfiguration.json");
            var config = JObject.Parse(File.ReadAllText(shipped));
            foreach (var (key, value) in values)
                config[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            var target = Path.Combine(IXVEVO.TouchpointAnalyticsClient.Commons.Properties.TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TaConfiguration.json");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, config.ToString());
        }
    }
}
