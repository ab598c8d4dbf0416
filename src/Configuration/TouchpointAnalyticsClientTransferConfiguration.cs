namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    using System;
    using System.IO;
    using Cloud;
    using Commons;
    using Commons.LogWrapper;
    using Commons.Security;
    using Commons.Utils;
    using Commons.Properties;
    using Newtonsoft.Json;

    /// <summary>
    /// TouchpointAnalyticsClient provides the configuration API with which a user can set the configuration of the Client
    /// in a way that can be retrieved by the Client next time it runs. (Only Deployers can use this API)
    /// </summary>
    public sealed class TouchpointAnalyticsClientTransferConfiguration
    {
        /// <summary>
        /// TouchpointAnalyticsClient Configuration properties class that wraps AWS Configuration properties
        /// </summary>
        public class TransferPropertiesWrapper
        {
            /// <summary>
            /// Gets or sets AWS Region Endpoint
            /// </summary>
            public string AwsRegionEndpoint { get; set; }

            /// <summary>
            /// Gets or sets AWS Cognito Credentials
            /// </summary>
            public string AwsCognitoCredentials { get; set; }

            /// <summary>
            /// Gets or sets AWS Cognito Identity Pool
            /// </summary>
            public string AwsCognitoIdentityPool { get; set; }

            /// <summary>
            /// Gets or sets AWS Cognito Identity Identifier
            /// </summary>
            public string AwsCognitoIdentityId { get; set; }
        }

        /// <summary>
        /// TouchpointAnalyticsClient Wrapper class
        /// </summary>
        private class TransferConfiguration
        {
            /// <summary>
            /// Gets or sets Connection type
            /// it is of Value type as we can remove this value by setting this to null
            /// </summary>
            public ConnectionType? Type { get; set; }

            /// <summary>
            /// Gets or sets Transfer properties
            /// </summary>
            public TransferPropertiesWrapper TransferProperties { get; set; }
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientTransferConfiguration));

        /// <summary>
        /// Configuration file path
        /// </summary>
        private static readonly string CONFIGURATION_FILE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "transfer.config");

        /// <summary>
        /// Deserializes configuration file content
        /// </summary>
        /// <returns>configuration</returns>
        private static TransferConfiguration DeserializeConfiguration()
        {
            // A missing file means no configuration, and each getter then returns null.
            if (!File.Exists(CONFIGURATION_FILE_PATH))
            {
                return null;
            }

            try
            {
                // The file holds encrypted JSON, so it has to be decrypted before it is
                // deserialized.
                return JsonConvert.DeserializeObject<TransferConfiguration>(CryptoUtils.DecryptString(File.ReadAllText(CONFIGURATION_FILE_PATH)));
            }
            catch (Exception)
            {
                // A file that cannot be decrypted or parsed is deleted. The next read returns null
                // and the next set starts from an empty configuration.
                File.Delete(CONFIGURATION_FILE_PATH);
                return null;
            }
        }

        /// <summary>
        /// Serializes configuration into configuration file
        /// </summary>
        /// <param name="configuration">configuration</param>
        private static void SerializeConfiguration(TransferConfiguration configuration)
        {
            // The whole configuration is encrypted and rewritten on every save.
            var newContent = CryptoUtils.EncryptString(JsonConvert.SerializeObject(configuration));
            File.WriteAllText(CONFIGURATION_FILE_PATH, newContent);
        }

        /// <summary>
        /// Gets or sets Connection type for transferring data
        /// </summary>
        public static ConnectionType? Type
        {
            get
            {
                // The signature check runs on every get, set and reset, and an exception is thrown
                // if it fails.
                if (!SecurityUtils.ValidateHPAssembly())
                {
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");
                }

                var configuration = DeserializeConfiguration();

                return configuration?.Type;
            }
            set
            {
                if (!SecurityUtils.ValidateHPAssembly())
                {
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");
                }

                // This is read-modify-write: reading first keeps the stored TransferProperties
                // while Type changes.
                var configuration = DeserializeConfiguration();

                if (configuration == null)
                {
                    configuration = new TransferConfiguration();
                }

                // Setting null removes the stored connection type.
                configuration.Type = value;

                SerializeConfiguration(configuration);
            }
        }

        /// <summary>
        /// Gets or sets transfer properties
        /// </summary>
        public static TransferPropertiesWrapper TransferProperties
        {
            get
            {
                if (!SecurityUtils.ValidateHPAssembly())
                {
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");
                }

                var configuration = DeserializeConfiguration();

                return configuration?.TransferProperties;
            }
            set
            {
                if (!SecurityUtils.ValidateHPAssembly())
                {
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");
                }

                // Reading first keeps the stored Type while TransferProperties changes.
                var configuration = DeserializeConfiguration();

                if (configuration == null)
                {
                    configuration = new TransferConfiguration();
                }
                configuration.TransferProperties = value;

                SerializeConfiguration(configuration);
            }
        }

        /// <summary>
        /// Resets configuration to it's default by deleting the configuration file
        /// </summary>
        public static void ResetToDefault()
        {
            if (!SecurityUtils.ValidateHPAssembly())
            {
                throw new Exception("Assembly isn't signed by IXVEVO, access denied");
            }

            // File.Delete does nothing if the file is already absent, so a reset can be repeated.
            File.Delete(CONFIGURATION_FILE_PATH);
        }
    }
}
