/*
 * Exercises the upload handler end to end against the loopback server from TestEnv. Each test
 * resets the shared data folder, overrides configuration keys, writes encrypted payload files, and
 * then checks two things: the request bodies the server recorded, and which transfer subfolders
 * (uploaded, retry-later, retry-monitor-later, logs) hold which files. Because the server and
 * folder are static and shared, every test begins with TestEnv.Reset. Recorded requests are read
 * back by index in the order they were sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.API.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// Every subfolder the handler writes to lives under the transfer interface folder, which
        /// sits inside the temp data root TestEnv sets up.
        /// </summary>
        private static string Folder(string name) => Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, name);

        /// <summary>
        /// Returns an empty array when the folder does not exist yet, so emptiness checks work
        /// before the handler has created it.
        /// </summary>
        private static string[] FileNames(string folder) => Directory.Exists(Folder(folder)) ? Directory.GetFiles(Folder(folder)).Select(Path.GetFileName).ToArray() : new string[0];

        /// <summary>An encrypted payload file as the runner writes them.</summary>
        private static FileInfo Payload(string name, string json)
        {
            // The file goes under the common data folder, which TestEnv redirected to its temp
            // root, in the same "JSON Files" location the runner uses.
            var file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "JSON Files", name));
            file.Directory.Create();
            // Stored encrypted, while the server receives plaintext, so the assertions also show
            // that the handler decrypts before sending.
            File.WriteAllText(file.FullName, CryptoUtils.EncryptString(json));
            return file;
        }

        /// <summary>
        /// Records are indexed in arrival order, so Sent(0) is the first request body, decoded as
        /// UTF-8.
        /// </summary>
        private static string Sent(int index) => Encoding.UTF8.GetString(TestEnv.Server.Records[index].Data);

        private static CloudUploaderHandler AuthenticatedHandler()
        {
            var handler = new CloudUploaderHandler();
            // Anything other than NONE means authentication asked for intervention, and the test
            // stops here instead of failing later with a misleading error.
            Assert.Equal(ControlInterventionLevel.NONE, handler.Authenticate());
            return handler;
        }

        /// <summary>
        /// Uploading through the SDK reaches the server root, while the gateway route posts to
        /// /gateway/open, so the path tells the two routes apart.
        /// </summary>
        [Theory]
        [InlineData(true, "/")]
        [InlineData(false, "/gateway/open")]
        public void UploadsFilesThroughTheSdkOrTheGatewayAndKeepsThemAsUploaded(bool uploadUsingCognito, string path)
        {
            TestEnv.Reset();
            TestEnv.Config(("transfer.uploadUsingCognito", uploadUsingCognito));
            var first = Payload("first.json", "{\"n\":1}");
            var second = Payload("second.json", "{\"n\":2}");

            AuthenticatedHandler().Process(new List<FileInfo> { first, second });

            // The bodies arrive decrypted and in the same order as the list passed to Process.
            Assert.Equal(new[] { "{\"n\":1}", "{\"n\":2}" }, new[] { Sent(0), Sent(1) });
            Assert.All(TestEnv.Server.Records, record => Assert.Equal(path, record.Path));
            // Sorted because directory listing order is not guaranteed.
            Assert.Equal(new[] { "first.json", "second.json" }, FileNames("uploaded").OrderBy(n => n));
            // The uploaded log names each source file by its full path, not just its file name.
            var log = File.ReadAllText(Path.Combine(Folder("logs"), "uploaded_files.log"));
            Assert.Contains(first.FullName, log);
            Assert.Contains(second.FullName, log);
        }

        [Fact]
        public void CompressedPayloadIsSentGzipped()
        {
            TestEnv.Reset();
            TestEnv.Config(("transfer.compressedPayload", true));

            AuthenticatedHandler().Process(new List<FileInfo> { Payload("zipped.json", "{\"n\":3}") });

            // Single also asserts that exactly one request was made; the body has to gunzip back
            // to the original JSON.
            using (var gzip = new GZipStream(new MemoryStream(TestEnv.Server.Records.Single().Data), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                Assert.Equal("{\"n\":3}", reader.ReadToEnd());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RefusedUploadWaitsInTheBacklogUntilFlushBacklog(bool uploadUsingCognito)
        {
            TestEnv.Reset();
            // Fallback is set to match the route, so both cases run against a server that refuses
            // every PUT.
            TestEnv.Config(("transfer.uploadUsingCognito", uploadUsingCognito), ("transfer.FallBackToCognito", uploadUsingCognito));
            TestEnv.Server.RefusePuts = true;
            // The same handler is kept for the later FlushBacklog, which resends from retry-later
            // once PUTs are accepted again.
            var handler = AuthenticatedHandler();

            handler.Process(new List<FileInfo> { Payload("later.json", "{\"n\":4}") });

            Assert.Empty(TestEnv.Server.Records);
            Assert.Equal(new[] { "later.json" }, FileNames("retry-later"));
            Assert.Contains("later.json", File.ReadAllText(Path.Combine(Folder("logs"), "failed_files.log")));

            TestEnv.Server.RefusePuts = false;
            handler.FlushBacklog();

            Assert.Equal("{\"n\":4}", Sent(0));
            Assert.Empty(FileNames("retry-later"));
        }

        [Fact]
        public void TamperedBacklogFileIsDeletedNotSent()
        {
            TestEnv.Reset();
            TestEnv.Server.RefusePuts = true;
            var handler = AuthenticatedHandler();
            handler.Process(new List<FileInfo> { Payload("tampered.json", "{\"n\":5}") });
            // The backlog copy is replaced by different content that still decrypts. The test
            // expects it to be deleted unsent, so a backlog file passes only if it matches what
            // was originally queued.
            File.WriteAllText(Path.Combine(Folder("retry-later"), "tampered.json"), CryptoUtils.EncryptString("{\"n\":666}"));

            TestEnv.Server.RefusePuts = false;
            handler.FlushBacklog();

            Assert.Empty(TestEnv.Server.Records);
            Assert.Empty(FileNames("retry-later"));
        }

        [Fact]
        public void FullBacklogDropsTheOldestFileToMakeRoom()
        {
            TestEnv.Reset();
            // 0.002 MB is only a few kilobytes, and each payload carries 1200 padding characters
            // before encryption, so the backlog holds one file but not two.
            TestEnv.Config(("general.backlogSizeMB", 0.002));
            var handler = AuthenticatedHandler();
            var padding = new string('x', 1200);

            handler.AddToBacklog(new List<FileInfo> { Payload("old.json", "{\"p\":\"" + padding + "\"}") });
            // The pause gives the two files distinct timestamps, so "oldest" is well defined.
            System.Threading.Thread.Sleep(20);
            handler.AddToBacklog(new List<FileInfo> { Payload("new.json", "{\"p\":\"" + padding + "\"}") });

            Assert.Equal(new[] { "new.json" }, FileNames("retry-later"));
        }

        [Fact]
        public void FailedMonitorDataWaitsInItsOwnFolderWithoutTrimmingTheBacklog()
        {
            TestEnv.Reset();
            TestEnv.Config(("general.backlogSizeMB", 0.002));
            var handler = AuthenticatedHandler();
            var padded = "{\"p\":\"" + new string('x', 1200) + "\"}";
            handler.AddToBacklog(new List<FileInfo> { Payload("backlog.json", padded) });
            TestEnv.Server.RefusePuts = true;

            // With PUTs refused, the monitor data lands in retry-monitor-later. After two saves
            // only one file remains there, while retry-later keeps its own file untouched.
            handler.SaveToDisk(padded, "Monitor");
            System.Threading.Thread.Sleep(20);
            handler.SaveToDisk(padded, "Monitor");

            Assert.Equal(new[] { "backlog.json" }, FileNames("retry-later"));
            Assert.Single(FileNames("retry-monitor-later"));
        }

        [Fact]
        public void CopyThatFailsIsReportedAsFailed()
        {
            TestEnv.Reset();
            var manager = new FolderManager(typeof(UploadTests));
            var file = Payload("lost.json", "{\"n\":8}");
            // Removing the destination folders makes both copies fail; the manager reports false
            // rather than throwing.
            Directory.Delete(Folder("uploaded"));
            Directory.Delete(Folder("retry-later"));

            Assert.False(manager.CopyToUploaded(file.FullName));
            Assert.False(manager.CopyToRetryLater(file.FullName));
        }

        [Fact]
        public void ClientDisposes()
        {
            TestEnv.Reset();
            // Passes as long as building the Kinesis connection and disposing it raise nothing.
            new ConnectionBuilder().SetAmazonProperties(new CloudProperties()).Build(ConnectionPolicy.AMAZON_KINESIS).Dispose();
        }

        [Theory]
        [InlineData("transfer.stop", true, true)]
        [InlineData("transfer.hold", true, true)]
        [InlineData("transfer.throttlingPercentage", 0, true)]
        [InlineData("transfer.throttlingPercentage", 100, false)]
        public void StoppedHeldOrThrottledTransferKeepsFilesInTheBacklog(string key, object value, bool optIn)
        {
            TestEnv.Reset(optIn);
            TestEnv.Config((key, value));
            var handler = new CloudUploaderHandler();
            // The result is not asserted, since these settings may change what authentication
            // returns.
            handler.Authenticate();

            handler.Process(new List<FileInfo> { Payload("held.json", "{\"n\":6}") });

            Assert.Empty(TestEnv.Server.Records);
            Assert.Equal(new[] { "held.json" }, FileNames("retry-later"));
        }

        [Fact]
        public void DisabledTransmissionKeepsFilesInTheBacklog()
        {
            TestEnv.Reset();
            IXVEVO.TouchpointAnalyticsClient.API.Configuration.TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled = false;

            AuthenticatedHandler().Process(new List<FileInfo> { Payload("off.json", "{\"n\":7}") });

            Assert.Empty(TestEnv.Server.Records);
            Assert.Equal(new[] { "off.json" }, FileNames("retry-later"));
        }

        [Fact]
        public void SaveToDiskWritesMonitorDataAsJsonAndSendsIt()
        {
            TestEnv.Reset();
            var handler = AuthenticatedHandler();

            Assert.True(handler.SaveToDisk("{\"m\":1}", "SystemMonitor"));
            Assert.True(handler.SaveToDisk("plain text", "SystemMonitor"));

            // Text that is not JSON is sent as a quoted JSON string, while valid JSON is sent
            // unchanged.
            Assert.Equal(new[] { "{\"m\":1}", "\"plain text\"" }, new[] { Sent(0), Sent(1) });
            // Saved monitor files are named after the type passed to SaveToDisk.
            Assert.All(FileNames("uploaded"), name => Assert.StartsWith("SystemMonitor_", name));
        }

        [Fact]
        public void FarewellUploadIsSentAfterOptOut()
        {
            // Even after opting out, the farewell payload still reaches the server.
            TestEnv.Reset(optIn: false);
            var handler = AuthenticatedHandler();

            handler.FarewellUpload(Payload("farewell.json", "{\"bye\":1}"));

            Assert.Equal("{\"bye\":1}", Sent(0));
        }
    }
}
