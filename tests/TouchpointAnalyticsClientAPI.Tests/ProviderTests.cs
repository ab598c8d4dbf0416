/*
 * Tests provider loading and running against a folder that holds only a copy of the assembly
 * containing SampleProvider. The tests cover loading, exclusion by configuration or by a missing
 * opt-in, the encrypted payload and history file a run writes, and removal of a tampered history
 * file. Each test calls TestEnv.Reset and only then builds its loader through
 * LoaderOverProvidersFolder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Examples;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.API.Tests
{
    public class ProviderTests
    {
        /// <summary>A providers folder holding only the built sample provider DLL.</summary>
        private static DefaultProviderLoader LoaderOverProvidersFolder()
        {
            var folder = Path.Combine(TestEnv.DataRoot, "providers-dll");
            Directory.CreateDirectory(folder);
            // Overwrite is true because a test may build the folder more than once, as the
            // tampering test does. The copy is named SampleProvider.dll whatever the assembly's
            // own file name is.
            File.Copy(typeof(SampleProvider).Assembly.Location, Path.Combine(folder, "SampleProvider.dll"), true);
            return new DefaultProviderLoader { Folder = folder };
        }

        [Fact]
        public void LoadsTheProviderFromItsDll()
        {
            TestEnv.Reset();
            var providers = LoaderOverProvidersFolder().LoadProviders();
            Assert.Equal(new[] { "SampleProvider" }, providers.Select(p => p.Name));
            // "9.1" is the data class key that reappears as the ClassID of the provider's event in
            // the run payload.
            Assert.Equal("9.1", providers[0].DataClassKey);
        }

        /// <summary>
        /// Each case should exclude the provider by one route. The providers entry marks
        /// "sampleprovider" (lower case) unavailable, the blacklist lists its key 9.1, and the
        /// whitelist names only 7.23, which leaves 9.1 out.
        /// </summary>
        [Theory]
        [InlineData("providers", "{\"sampleprovider\": {\"available\": false}}")]
        [InlineData("test.providerBlacklist", "[\"9.1\"]")]
        [InlineData("test.providerWhitelist", "[\"7.23\"]")]
        public void SkipsAProviderTheConfigurationExcludes(string key, string value)
        {
            TestEnv.Reset();
            TestEnv.Config((key, JToken.Parse(value)));
            Assert.Empty(LoaderOverProvidersFolder().LoadProviders());
        }

        [Fact]
        public void LoadsNothingWithoutOptIn()
        {
            TestEnv.Reset(optIn: false);
            Assert.Empty(LoaderOverProvidersFolder().LoadProviders());
        }

        [Fact]
        public void RunWritesEncryptedPayloadWithProviderAndStatusDataAndHistory()
        {
            TestEnv.Reset();
            List<FileInfo> files = new ProviderRunner(LoaderOverProvidersFolder()).Run();

            var file = Assert.Single(files);
            var text = File.ReadAllText(file.FullName);
            // The provider name must not appear in the raw file, which shows it was written
            // encrypted before it is decrypted with CryptoUtils.
            Assert.DoesNotContain("SampleProvider", text);
            var payload = JObject.Parse(CryptoUtils.DecryptString(text));
            Assert.Equal(System.Environment.MachineName, (string)payload["unit"]["SerialNumber"]);
            var events = payload["events"].ToList();
            var sample = Assert.Single(events, e => (string)e["ClassID"] == "9.1");
            // The provider's event carries the processor count under key "1", and its Instance is
            // 1.
            Assert.Equal(System.Environment.ProcessorCount, (int)sample["1"]);
            Assert.Equal(1, (int)sample["Instance"]);
            // Besides the provider's 9.1 event, exactly one 7.23 event must be present.
            Assert.Single(events, e => (string)e["ClassID"] == "7.23");

            var history = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "SampleProvider.json");
            Assert.True(File.Exists(history));
            // The history file must pass HashStore validation and hold a single encrypted line
            // that contains the machine name.
            Assert.Equal(HashStore.HashMatchingResult.OK, HashStore.Instance.Validate(history));
            Assert.Contains(System.Environment.MachineName, CryptoUtils.DecryptString(File.ReadAllLines(history).Single()));
        }

        [Fact]
        public void RunDeletesATamperedHistoryFileBeforeCollecting()
        {
            TestEnv.Reset();
            new ProviderRunner(LoaderOverProvidersFolder()).Run();
            var history = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "SampleProvider.json");
            // Appending a line changes the file so that its stored hash no longer matches.
            File.AppendAllText(history, "injected\n");

            new ProviderRunner(LoaderOverProvidersFolder()).Run();

            Assert.DoesNotContain("injected", File.ReadAllText(history));
            // A single line after the second run shows the tampered file was deleted and written
            // anew, not appended to.
            Assert.Single(File.ReadAllLines(history));
        }
    }
}
