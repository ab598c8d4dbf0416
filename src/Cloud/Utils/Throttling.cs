/*
 * Places each unit in a fixed bucket from 1 to 100 by hashing its serial number, event country
 * code and UUID. The unit is throttled when its bucket is above the configured percentage, so
 * about that share of machines stays unthrottled.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using System.Security.Cryptography;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    class Throttling
    {
        private static ILog LOG = LogManager.GetLogger(typeof(Throttling));

        public static bool IsThrottled(Unit unit)
        {
            // With the setting missing, the default 101 is above every bucket, so no machine is
            // throttled. A value of 0 throttles all machines, and 30 throttles buckets 31 to 100.
            int configuredTrottle = TaConfigurationFile.Instance.ReadInt("transfer.throttlingPercentage") ?? 101;
            int calculatedThrottle = CalculateSHAHash(unit.SerialNumber + unit.EventCountryCode + unit.Uuid);
            LOG.DebugFormat("Throttle from configuration: {0}; mine: {1}", configuredTrottle, calculatedThrottle);
            if (calculatedThrottle > configuredTrottle)
            {
                LOG.WarnFormat("*** MACHINE THROTTLED: {0} ***", calculatedThrottle);
                return true;
            }
            return false;
        }

        private static int CalculateSHAHash(string input)
        {
            // A test override is returned as-is, without a range check.
            if (TestingProperties.Instance.TestMode && TestingProperties.Instance.HashBucket.HasValue)
            {
                return TestingProperties.Instance.HashBucket.Value;
            }

            SHA256 mySHA256 = SHA256.Create();
            byte[] inputbytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = mySHA256.ComputeHash(inputbytes);
            mySHA256.Dispose();
            StringBuilder hexValue = new StringBuilder();

            if (hash.Length < 7)
            {
                LOG.DebugFormat("Something wrong happened generating hash code: ", hash);
                return 0;
            }

            // The last 7 hash bytes give 14 hex digits, at most 56 bits, so the parsed long is
            // never negative. Taking it mod 100 and adding 1 maps it into 1 to 100.
            for (int i = (hash.Length - 7); i < hash.Length; i++)
            {
                hexValue.Append(hash[i].ToString("X2"));
            }

            return (int)((long.Parse(hexValue.ToString(), NumberStyles.HexNumber)) % 100) + 1;
        }
    }
}
