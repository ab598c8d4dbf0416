using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// Represents control intervention levels due to telemetry analysis.
    /// These show the level of intervention requried to optimise the system.
    /// The closer to Uninstalling, the worse the data incoming is from a client.
    /// </summary>
    public enum ControlInterventionLevel
    {
        /// <summary>
        /// NONE is 0 and is the default for an unset level. Members are implicitly numbered 0 to 4
        /// in this order.
        /// </summary>
        NONE,
        HOLD,
        STOP,
        UNINSTALL,
        DISABLE
    }
}
