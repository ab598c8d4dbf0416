using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.API.Tests
{
    /// <summary>
    /// Points the library's common data folder at a temp folder (before any library type is
    /// touched), runs the loopback stand-in of the cloud services on a free port, and lets a test
    /// set configuration keys in the file the library reads.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string DataRoot;
        public static readonly Stubs.LoopbackServer Server;

        static TestEnv()
        {
            DataRoot = Path.Combine(Path.GetTempPath(), "ta-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("TA_COMMON_DATA_FOLDER", DataRoot);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new Stubs.LoopbackServer(port);
            Server.Start();
        }

        /// <summary>A fresh data folder state: no configuration override, no ini, no output; OptIn given.</summary>
        public static void Reset(bool? optIn = true)
        {
            foreach (var entry in Directory.GetFileSystemEntries(DataRoot).Where(entry => !entry.EndsWith("Logs")))
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            }
            BaseTouchpointAnalyticsClientPropertiesIni.OptIn = optIn;
            Server.RefusePuts = false;
            Server.ClearRecords();
            Config();
        }

        /// <summary>Writes the configuration from the shipped default, pointed at the test server, with the given keys replaced.</summary>
        public static void Config(params (string Key, object Value)[] values)
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaConfiguration.json");
            var text = File.ReadAllText(shipped).Replace("http://127.0.0.1:8765/", Server.BaseUrl);
            var config = JObject.Parse(text);
            config["transfer.minRetryDelayMS"] = 1;
            foreach (var (key, value) in values)
                config[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            File.WriteAllText(Path.Combine(DataRoot, "TaConfiguration.json"), config.ToString());
        }

        public static string LogText()
        {
            return File.ReadAllText(IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager.LogFilePath);
        }
    }
}
