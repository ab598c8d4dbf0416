/*
 * Pulls the entitlements list out of the device-management token by decoding the token's middle
 * part, which is base64url-encoded JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseIPC.NamePipe;
using Newtonsoft.Json.Linq;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>Reads claims of the device-management token (a JWT).</summary>
    public class JwtTokenInformationHelper
    {
        /// <summary>The "entitlements" claim; empty without a token.</summary>
        public List<string> GetEntitlements()
        {
            var token = IDMTokenHelper.Get.GetAuthToken();
            var parts = token?.Split('.');
            // A JWT is header.payload.signature; with no token, or fewer than two parts, there is
            // no payload to read.
            if (parts == null || parts.Length < 2)
            {
                return new List<string>();
            }
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding base64url drops: a 10-character payload gets (4 - 2) % 4 = 2
            // "=" signs to reach 12, and a length that is already a multiple of 4 gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return claims["entitlements"]?.Values<string>().ToList() ?? new List<string>();
        }
    }
}
