namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    using Commons.Properties;

    /// <summary>
    /// TouchpointAnalyticsClient General Configuration, App, Deployers can use this class methods to get or set the initial
    /// OptIn value, Transmission Flag (enable or disable), set ConfigUpdate (enable or disable).
    /// **NOTE which is need to tell
    /// *OptIn value. (true, false, null) - Check this value provider specific
    /// *Transmission flag. (true, false) - This flag is majorly using as global to
    /// enable or disable data collection without using provider flags.
    ///
    /// </summary>
    public sealed class TouchpointAnalyticsClientGeneralConfiguration
    {

        /// <summary>
        /// Status of Transmission Flag is today enabled
        /// </summary>
        public static bool TransmissionEnabled
        {
            // These properties pass straight through to the ini-backed base properties, so a set
            // affects every reader of that store.
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled;
            }

            set
            {
                BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled = value;
            }
        }

        /// <summary>
        /// Information about whether the Configuration updates functionality is enabled in TA Client service or not
        /// </summary>
        public static bool ConfigUpdateEnabled
        {
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.ConfigFileUpdateEnabled;
            }
            set
            {
                BaseTouchpointAnalyticsClientPropertiesIni.ConfigFileUpdateEnabled = value;
            }
        }

        /// <summary>
        /// AccountName Information, this tells on which environment Provider is sending data
        /// </summary>
        public static string AccountName
        {
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.AccountName;
            }
            set
            {
                BaseTouchpointAnalyticsClientPropertiesIni.AccountName = value;
            }
        }

        /// <summary>
        /// True - if the user opts in for sending json files for all providers
        /// </summary>
        public static bool JsonRetention
        {
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.JsonRetention;
            }
            set
            {
                BaseTouchpointAnalyticsClientPropertiesIni.JsonRetention = value;
            }
        }

        /// <summary>
        /// Get (if user manually opts in for collecting telemetry data)
        /// true: User manually opts in
        /// false: User did not opt in
        /// </summary>
        public static bool? OptIn
        {
            // OptIn is three-valued. True means opted in, false means declined, and null means no
            // answer was recorded.
            get
            {
                return BaseTouchpointAnalyticsClientPropertiesIni.OptIn;
            }
            // Callers that need a consistent write wrap the set in a FileVersioning transaction,
            // as the opt-in dialog does.
            set
            {
                BaseTouchpointAnalyticsClientPropertiesIni.OptIn = value;
            }
        }
    }
}
