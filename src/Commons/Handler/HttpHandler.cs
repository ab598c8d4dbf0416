using System;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>Retry rules shared by the upload paths.</summary>
    public static class HttpHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HttpHandler));

        public const int MaxExponentialRetry = 3;

        /// <summary>First retry delay; "transfer.minRetryDelayMS" overrides it.</summary>
        public static int MinExponentialDelayMS
        {
            get { return TaConfigurationFile.Instance.ReadInt("transfer.minRetryDelayMS") ?? 1000; }
        }

        public const int MaxExponentialDelayMS = 60000;

        /// <summary>No wait before the first attempt, then min, 2*min, 4*min... capped at max.</summary>
        public static int GetExponentialDuration(int attempt, int minDelayMS, int maxDelayMS)
        {
            if (attempt <= 1)
            {
                return 0;
            }
            return (int)Math.Min(maxDelayMS, minDelayMS * Math.Pow(2, attempt - 2));
        }

        /// <summary>
        /// True when the failure is a certificate or secure-channel failure, worth one more try on
        /// the same route; other failures are not retried here.
        /// </summary>
        public static bool HandleCertificateException(Exception exception, string target)
        {
            var webException = exception as WebException ?? exception?.InnerException as WebException;
            if (webException != null && (webException.Status == WebExceptionStatus.TrustFailure || webException.Status == WebExceptionStatus.SecureChannelFailure))
            {
                LOG.Warn(string.Format("Certificate failure for {0}: {1}", target, webException.Message));
                return true;
            }
            return false;
        }
    }
}
