// Stand-in for the AWSSDK.CognitoIdentity package, which is not served here: posts one Cognito
// Identity action (JSON 1.1 protocol) over HttpWebRequest, which uses WebRequest.DefaultWebProxy.

namespace Amazon.CognitoIdentity
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using Amazon.Runtime;
    using Newtonsoft.Json.Linq;

    internal static class CognitoJsonCall
    {
        /// <summary>
        /// Sends the action and returns the parsed JSON body of a 2xx answer with its status.
        /// A non-2xx answer or a transport failure throws AmazonServiceException whose inner
        /// exception is the WebException (its Response is kept, so a proxy's 407 can be probed).
        /// </summary>
        internal static JObject Post(string serviceUrl, TimeSpan? timeout, string action, JObject body, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(serviceUrl);
            request.Method = "POST";
            request.ContentType = "application/x-amz-json-1.1";
            request.Accept = "application/json";
            request.Headers["X-Amz-Target"] = "AWSCognitoIdentityService." + action;
            if (timeout.HasValue)
            {
                int ms = (int)Math.Min(int.MaxValue, Math.Max(1, timeout.Value.TotalMilliseconds));
                request.Timeout = ms;
                request.ReadWriteTimeout = ms;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            request.ContentLength = bytes.Length;

            try
            {
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    status = response.StatusCode;
                    string text = ReadBody(response);
                    return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw new AmazonServiceException("Cognito " + action + " failed: " + ex.Message, ex);

                // The response is left open on purpose (only its body stream is closed) so the
                // caller can still read its status and headers from the inner exception.
                string text = ReadBody(response);
                string code = null, message = text;
                try
                {
                    var error = JObject.Parse(text);
                    code = (string)error["__type"];
                    message = (string)error["message"] ?? (string)error["Message"] ?? text;
                }
                catch (Exception)
                {
                    // Not a JSON error body; the raw text is the message.
                }
                if (code != null && code.Contains("#"))
                    code = code.Substring(code.LastIndexOf('#') + 1);
                var type = (int)response.StatusCode >= 500 ? ErrorType.Receiver : ErrorType.Sender;
                throw new AmazonServiceException("Cognito " + action + " failed: " + message, ex, type,
                    code, response.Headers["x-amzn-RequestId"], response.StatusCode);
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                    return string.Empty;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}
