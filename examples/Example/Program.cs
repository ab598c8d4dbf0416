/*
 * Drives the library once from start to finish and prints each step: it makes a fresh data folder,
 * sets the configuration, settles the opt-in, copies the sample provider's DLL into a providers
 * folder, runs the providers, uploads the payload files and reads back what the local server on
 * port 8765 received. The data folder goes into the environment first, before any configuration is
 * read. The files the run returns are the ones the upload takes. The exit code tells whether any
 * record arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Examples
{
    /// <summary>
    /// Runs each part of the library once, end to end, in a temp data folder against the loopback
    /// stand-in of the cloud services (stubs/LoopbackServer, started beforehand on port 8765 as the
    /// shipped configuration names): configuration, providers, a run, the upload.
    /// With "--dialog" it first asks for the opt-in with the dialog.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs Main in a single-threaded apartment, which Windows dialogs such as the opt-in
        /// dialog need.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // A GUID in "N" form (32 hex digits, no hyphens) gives each run its own empty folder,
            // so files from an earlier run can't mix in.
            var dataFolder = Path.Combine(Path.GetTempPath(), "ta-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataFolder);
            // Set here, before the first library call below.
            Environment.SetEnvironmentVariable("TA_COMMON_DATA_FOLDER", dataFolder);
            Console.WriteLine("Data folder: " + dataFolder);

            // General configuration.
            TouchpointAnalyticsClientGeneralConfiguration.AccountName = "example account";
            Console.WriteLine("TransmissionEnabled: " + TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled);
            Console.WriteLine("AccountName: " + TouchpointAnalyticsClientGeneralConfiguration.AccountName);
            // Reading the transfer type may throw; its message is printed instead and the example
            // goes on.
            try
            {
                Console.WriteLine("Transfer type: " + TouchpointAnalyticsClientTransferConfiguration.Type);
            }
            catch (Exception e)
            {
                Console.WriteLine("Transfer configuration: " + e.Message);
            }

            if (Array.IndexOf(args, "--dialog") >= 0)
            {
                // ShowDialog gives a nullable answer, and a null answer is printed as "not
                // answered".
                Console.WriteLine("OptIn answered: " + (TouchpointAnalyticsClientOptInDialog.ShowDialog()?.ToString() ?? "not answered"));
            }
            else
            {
                // Without the dialog the opt-in is set directly, so the run needs no user input.
                TouchpointAnalyticsClientGeneralConfiguration.OptIn = true;
            }
            Console.WriteLine("OptIn: " + (TouchpointAnalyticsClientGeneralConfiguration.OptIn?.ToString() ?? "not answered"));

            // Providers from their folder, then one run.
            var providersFolder = Path.Combine(dataFolder, "Providers");
            Directory.CreateDirectory(providersFolder);
            // Assembly.Location is the file that holds SampleProvider, so copying it gives the
            // loader a DLL to find. The folder is new, so File.Copy, which refuses to overwrite,
            // won't fail here.
            File.Copy(typeof(SampleProvider).Assembly.Location, Path.Combine(providersFolder, "SampleProvider.dll"));
            var loader = new DefaultProviderLoader { Folder = providersFolder };
            foreach (var provider in loader.LoadProviders())
            {
                Console.WriteLine("Provider: " + provider.Name + " (" + provider.DataClassKey + ")");
            }
            // The same loader goes to the runner, which returns the payload files written by the
            // run; these files are what the upload below takes.
            List<FileInfo> files = new ProviderRunner(loader).Run();
            files.ForEach(file => Console.WriteLine("Payload file: " + file.FullName));

            // Upload.
            var uploader = new CloudUploaderHandler();
            Console.WriteLine("Authorization: " + uploader.Authenticate());
            uploader.Process(files);
            // The server lists what it received as a JSON array of objects with "Path" and base64
            // "Data", and each record is decoded as UTF-8 below.
            var records = JArray.Parse(new WebClient().DownloadString("http://127.0.0.1:8765/records"));
            foreach (var record in records)
            {
                Console.WriteLine("Cloud record on " + record["Path"] + ": " + Encoding.UTF8.GetString(Convert.FromBase64String((string)record["Data"])));
            }
            var uploadedLog = Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, FolderManager.FOLDER_LOGS, FolderManager.LOG_UPLOADED);
            Console.WriteLine("Uploaded files log:");
            Console.WriteLine(File.Exists(uploadedLog) ? File.ReadAllText(uploadedLog) : "(none)");
            // Exit code 0 when at least one record reached the server and 1 when none did, so a
            // script can check the round trip.
            return records.Count > 0 ? 0 : 1;
        }
    }
}
