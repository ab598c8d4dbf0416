/*
 * Uploads locally stored, encrypted data files as Kinesis records and records the upload outcome
 * in a device policy object. The constructor builds Cognito credentials, applies a clock
 * correction for the AWS SDK, and creates both a Kinesis SDK client and an HTTP client. Each
 * upload decrypts the whole file into a memory buffer and tries APIGatewayPut first. If that fails
 * and configuration allows, it rewinds the buffer and retries through KinesisPut with the Cognito
 * credentials. Listing and deleting are not supported, and FileExists always reports false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseIPC.NamePipe;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using NetworkUtils = IXVEVO.TouchpointAnalyticsClient.Commons.Utils.NetworkUtils;
using TimeUtils = IXVEVO.TouchpointAnalyticsClient.Commons.Utils.TimeUtils;
using SystemManager = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.SystemManager;
using SetDefaultWebProxy = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.SetDefaultWebProxy;
using InteractiveProcess = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.InteractiveProcess;
using AwsKinesisConfig = TouchpointAnalyticsClientAPI.Code.Cloud.Amazon.AwsKinesisConfig;
using CompressionHelper = TouchpointAnalyticsClientAPI.Code.Cloud.Utils.CompressionHelper;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    public partial class AwsKinesisClient : CloudClient
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AwsKinesisClient));

        /// <summary>
        /// Fills the device policy with the proxy method and the proxy actually used, marks the
        /// action as a successful set-policy, and sets the shared
        /// _proxyOutputDecision.HadProxyWorked flag. The policy is passed by ref, so the caller's
        /// reference sees these changes. Any exception is logged and swallowed, so callers cannot
        /// tell a partial update from a complete one.
        /// </summary>
        private static void SetTAIProxyResult(ref TACDevicePolicy _tacDevicePolicy, ProxyList ProxyInfo, string UsedProxy)
        {
            try
            {
                _tacDevicePolicy.Policy = ProxyInfo.ProxyMethod;
                // Delegates to the policy's GetCurrentValue with the proxy list, the used proxy, a
                // "|" separator and "NA" to build the stored value.
                _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(ProxyInfo.ListOfProxy, UsedProxy, "|", "NA");
                _tacDevicePolicy.ActionStatus = DevicePolicyEnums.ActionStatusEnum.SuccessStatus;
                _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.SetPolicyAction;
                _proxyOutputDecision.HadProxyWorked = true;
                // On success the error code and message are both set to Unknown; the code is taken
                // from the enum's hash code.
                _tacDevicePolicy.PolicyErrorCode = DevicePolicyEnums.PolicyErrorStatusEnum.Unknown.GetHashCode();
                _tacDevicePolicy.PolicyErrorMsg = DevicePolicyEnums.PolicyErrorStatusEnum.Unknown;
                _tacDevicePolicy.Method = ProxyInfo.GetDeviceProxyMethodValue();
            }
            catch(Exception ex)
            {
                LOG.Error("Error occured while setting TAI proxy result: " + ex.Message);
            }
        }

        #region Client Methods
        /// <summary>
        /// Initializes a new instance of the AwsKinesisClient.
        /// </summary>
        public AwsKinesisClient(IAmazonProperties props)
        {
            _props = props;
            // The Cognito identity pool is always resolved in USEast1, independent of the Kinesis
            // region taken from props on the next lines.
            _credentials = new CognitoAWSCredentials(props.AwsCognitoIdentityPool, RegionEndpoint.USEast1);
            // Sets a process-wide AWS SDK setting from the NTP time difference, so request signing
            // uses corrected timestamps for every AWS client, not just this one.
            AWSConfigs.ManualClockCorrection = TimeUtils.GetNTPTimeDiff();

            _kinesisClient = new AmazonKinesisClient(_credentials, new AwsKinesisConfig(RegionEndpoint.GetBySystemName(props.AwsRegionEndpoint)));
            _kinesisHttpClient = new AwsKinesisHttpClient();
            // Allows a single HTTP request to run for up to five minutes before timing out.
            _kinesisHttpClient.Timeout = TimeSpan.FromMinutes(5);
            // Ensures _tacDevicePolicy exists before any upload or proxy result is written to it.
            CreateTACDevicePolicyInstance();
        }

        /// <summary>
        /// Lists the stream names that are available to be written to.
        /// </summary>
        /// <returns>
        /// A string vector containing the container names.
        /// </returns>
        public override List<string> ListContainers()
        {
            throw new NotImplementedException(); //not in device
        }

        /// <summary>
        /// Lists the files that exist at the current location.
        /// </summary>
        /// <returns>A string vector containing the entry names.</returns>
        public override List<string> ListFiles(string container)
        {
            throw new NotImplementedException(); //not in device
        }

        /// <summary>
        /// Deletes a file that is currently in the current directory.
        /// </summary>
        /// <param name="fileName">The name of the file to delete.</param>
        /// <param name="wasOngoing">Whether the file was an ongoing write.</param>
        /// <returns>True if the file was delete successfully.</returns>
        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            throw new NotImplementedException(); //not in device
        }

        /// <summary>
        /// Indicates whether a file already exists. Always false for Kinesis.
        /// </summary>
        /// <param name="fileName">The name of the file to check for.</param>
        /// <returns>False.</returns>
        public override bool FileExists(string container, string fileName)
        {
            // Because this returns false, callers never skip an upload on the grounds that the
            // record already exists.
            return false;
        }

        protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload,
            int retries)
        {
            // A fresh policy instance per upload keeps one attempt's proxy result from carrying
            // into the next save.
            CreateTACDevicePolicyInstance();
            using (var buffer = new MemoryStream())
            {
                using (var readStream = fileToUpload.OpenRead())
                using (var reader = new StreamReader(readStream))
                using (var writer = new StreamWriter(buffer))
                {
                    try
                    {
                        string readString = reader.ReadToEnd();
                        // The file holds encrypted text; it is read completely and decrypted in
                        // memory before sending.
                        readString = CryptoUtils.DecryptString(readString);
                        writer.Write(readString);
                        // Flush is required before seeking; otherwise characters still buffered in
                        // the writer would be missing from the stream.
                        writer.Flush();
                        buffer.Seek(0, SeekOrigin.Begin);

                        if (APIGatewayPut(buffer, destinationFileName, retries))
                        {
                            return true;
                        }

                        // ReadBool yields a nullable value, so an absent setting falls back to
                        // true and enables the Cognito path by default.
                        var shouldFallBackToCognito = TaConfigurationFile.Instance.ReadBool("transfer.FallBackToCognito") ?? true;

                        if (shouldFallBackToCognito)
                        {
                            // APIGatewayPut may have consumed the buffer, so it is rewound again
                            // for the second attempt.
                            buffer.Seek(0, SeekOrigin.Begin);
                            return KinesisPut(buffer, container, destinationFileName, retries);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged rather than rethrown, so the method ends by
                        // returning false.
                        LOG.Error("Unable to send record to Kinesis: ", ex);
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the early return of true, so
                        // each attempt's policy state is saved.
                        _tacDevicePolicy.Save();
                    }
                }
            }
            // Reached only when an exception was caught during the upload.
            return false;
        }

        #endregion
    }
}
