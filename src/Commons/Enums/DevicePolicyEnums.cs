namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>Values of the device connection policy record (see TACDevicePolicy).</summary>
    public static class DevicePolicyEnums
    {
        public enum PolicyErrorStatusEnum
        {
            Unknown,
            NoError,
            NoProxySucessful,
            ProxySuccessFailed,
            DirectSwitchFailed,
            NoInternet
        }

        /// <summary>Where a proxy came from: group policy (GPO), the user's or the machine's settings.</summary>
        public enum PolicyEnum
        {
            GPO,
            User,
            Machine
        }

        public enum ActionEnum
        {
            Allowed,
            SetPolicyAction
        }

        public enum ActionStatusEnum
        {
            NA,
            Applied,
            SuccessStatus
        }
    }
}
