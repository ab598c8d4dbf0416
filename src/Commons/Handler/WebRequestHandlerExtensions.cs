/*
 * Sets a certificate check on a WebRequestHandler that accepts only what the platform's own chain
 * and name validation accepts.
 */
using System.Net.Http;
using System.Net.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    public static class WebRequestHandlerExtensions
    {
        /// <summary>Accepts a server certificate only when it validates without errors; refusals are logged.</summary>
        public static void AttachPinningPolicy(this WebRequestHandler handler, ILog log)
        {
            // Replaces any callback already on the handler. A certificate with any SslPolicyErrors
            // flag, such as a name mismatch or an untrusted chain, is rejected and logged with its
            // flags.
            handler.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                if (errors != SslPolicyErrors.None)
                {
                    log.Warn("Server certificate refused: " + errors);
                }
                return errors == SslPolicyErrors.None;
            };
        }
    }
}
