/*
 * Sends one record payload as a JSON HTTP PUT to ServiceURL and turns the reply into a
 * KinesisPutRecordResponse. PutRecord serializes the request and calls PUT. PUT builds a new
 * handler and HttpClient for each call, applies the pinning policy and any proxy, and gets the
 * message from GetHttpRequest, where the auth token either drives AWS Signature Version 4 signing
 * or is sent as a raw Authorization header. PUT returns the status code plus flattened response
 * and request header strings. PutRecord parses an OK body and writes non-OK outcomes to the event
 * log. Transport failures are logged in PUT and rethrown, so they reach PutRecord's caller.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseIPC.NamePipe;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// JsonConvert serializes the whole object as the PUT body, so the property names become the
    /// JSON keys.
    /// </summary>
    public class KinesisPutRecordRequest
    {
        public string Data { get; set; }

        public string PartitionKey { get; set; }
    }

    /// <summary>
    /// SequenceNumber and ShardId come only from deserializing an OK body. PutRecord then
    /// overwrites HttpStatusCode, RequestId and ResponseString itself, whatever the body held.
    /// </summary>
    public class KinesisPutRecordResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string SequenceNumber { get; set; }
        public string ShardId { get; set; }
        public string RequestId { get; set; }
        public string ResponseString { get; set; }
    }

    public class AwsKinesisHttpClient
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AwsKinesisHttpClient));
        public static readonly string ProviderName = "AwsKinesisHttpClient";

        /// <summary>
        /// Runs once before the type is first used. The OR keeps the protocols already enabled and
        /// adds TLS 1.1 and 1.2 to the process-wide ServicePointManager setting.
        /// </summary>
        static AwsKinesisHttpClient()
        {
            // Add TLS1.1 and TLS1.2 to ServicePoint Manager security protocol
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public string ServiceURL { get; set; }
        /// <summary>
        /// Copied to each per-call HttpClient. When it elapses, the send fails inside PUT and the
        /// exception is rethrown.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Blocks until the PUT finishes and returns a response for every HTTP status; only
        /// exceptions from PUT escape. A body that cannot be parsed still yields an OK result, with
        /// SequenceNumber and ShardId left null.
        /// </summary>
        public KinesisPutRecordResponse PutRecord(KinesisPutRecordRequest putRequest, string authToken, string proxy, string awsRegion, bool bAuth = false)
        {
            KinesisPutRecordResponse result = new KinesisPutRecordResponse();
            string responseString = string.Empty;

            var requestResult = PUT(JsonConvert.SerializeObject(putRequest), authToken, proxy, ref responseString, awsRegion, bAuth);

            if (requestResult.Item1 == HttpStatusCode.OK)
            {
                try
                {
                    // The ?? keeps the empty instance when the body deserializes to null, so the
                    // property writes below never hit a null reference.
                    result = JsonConvert.DeserializeObject<KinesisPutRecordResponse>(responseString) ?? result;
                }
                catch (Exception ex)
                {
                    string logError = "AwsKinesisHttpClient PutRecord error parsing response: , " + responseString + ", Exception: " + ex.Message;

                    if (ex.InnerException != null)
                        logError += ", Inner Exception: " + ex.InnerException.Message;

                    // A parse failure is only logged. The status stays OK and the raw body is
                    // still kept in ResponseString.
                    EventLogUtils.WriteEntryInEvents(logError, EventLogEntryType.Information, WindowsEventCodes.TA_SUBMISSION_FAILURE_PUT_TO_KINESIS_PARSE_FAILED, ProviderName, EventLogEntryType.Error);
                }
            }

            result.HttpStatusCode = requestResult.Item1;
            // Item2 is the flattened response-header string from PUT, such as "Date: x, Server:
            // y", not a value parsed from the body.
            result.RequestId = requestResult.Item2;
            result.ResponseString = responseString;

            if (result.HttpStatusCode != HttpStatusCode.OK)
            {
                // Item3 carries the request headers, with names containing auth or token already
                // filtered out in PUT.
                LogHttpErrorEvent(result, requestResult.Item3);
            }

            return result;
        }

        /// <summary>
        /// Formats one event-log message from the response. Any exception is caught and sent to the
        /// file log, so reporting an HTTP error never makes PutRecord throw.
        /// </summary>
        private void LogHttpErrorEvent(KinesisPutRecordResponse response, string requestHeaders = "")
        {
            try
            {
                string message = string.Format("KinesisPutRecord Error. Response Code: {0}, Response Headers: {1}, Response String: {2}, Request Headers: {3}"
                                                , response.HttpStatusCode
                                                , response.RequestId ?? "null"
                                                , response.ResponseString
                                                , requestHeaders);

                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.TA_SUBMISSION_FAILURE_PUT_TO_KINESIS, ProviderName, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                LOG.Error("Exception in LogHttpErrorEvent: ", ex);
            }
        }

        /// <summary>
        /// Joins header values with "; ", so ["a", "b"] gives "a; b". No values give an empty
        /// string, and an empty first value is dropped because the next value replaces it.
        /// </summary>
        private string GetHeaderValues(System.Collections.Generic.IEnumerable<string> values)
        {
            string result = string.Empty;
            foreach (var val in values)
            {
                if (string.IsNullOrEmpty(result))
                {
                    result = val;
                }
                else
                {
                    result += "; " + val;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the PUT message in one of three ways. A token that IDMTokenHelper recognizes as
        /// SigV4 is parsed as JSON AWSCredentials and used to sign the request for the given
        /// region. Any other non-empty token is sent verbatim as the Authorization header. A null
        /// or empty token leaves the request without auth.
        /// </summary>
        private HttpRequestMessage GetHttpRequest(string authToken, string content, string url, string awsRegion)
        {
            var stringContent = new StringContent(content, Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage()
            {
                Method = HttpMethod.Put,
                RequestUri = new Uri(url),
                Content = stringContent
            };

            if (IDMTokenHelper.IsSigv4Token(authToken))
            {
                var awsCredentials = JsonConvert.DeserializeObject<AWSCredentials>(authToken);

                var signer = new Aws4RequestSigner.AWS4RequestSigner(awsCredentials.AccessKeyId, awsCredentials.SecretAccessKey);

                // Signing is asynchronous. Running it through Task.Run and waiting blocks this
                // thread without resuming on any caller synchronization context, and failures
                // arrive wrapped in an AggregateException.
                var t = Task.Run(() =>
                {
                    return signer.Sign(request, "execute-api", awsRegion);
                });
                t.Wait();
                request = t.Result;

                // Added after signing, so this header is not among the headers the signer saw.
                request.Headers.Add("X-Amz-Security-Token", awsCredentials.SessionToken);
            }
            else if (!string.IsNullOrEmpty(authToken))
            {
                request.Headers.Add("Authorization", authToken);
            }

            return request;
        }

#pragma warning restore CS0618 // Type or member is obsolete
        /// <summary>
        /// Returns (status, response headers, request headers) as flattened strings, and
        /// responseString receives the body. Any exception is logged and rethrown, so a tuple is
        /// returned only after a response was received.
        /// </summary>
        private Tuple<HttpStatusCode, string, string> PUT(string content, string authToken, string proxy, ref string responseString, string awsRegion, bool bAuth = false)
        {
            var result = HttpStatusCode.NotFound;
            string responseHeaders = string.Empty;
            string requestHeaders = string.Empty;

            try
            {
                // Pinning and proxy settings must be set before the first send, because
                // HttpClientHandler rejects changes once it has sent a request. Disposing the
                // client and handler on every call means no connection is reused between calls.
                using (WebRequestHandler handler = new WebRequestHandler())
                {
                    handler.AttachPinningPolicy(LOG);

                    if (!string.IsNullOrEmpty(proxy))
                    {
                        WebProxy webProxy = new WebProxy(proxy);
                        // Local addresses also go through the proxy.
                        webProxy.BypassProxyOnLocal = false;
                        // With bAuth the proxy gets the process's default Windows credentials;
                        // otherwise no credentials are offered.
                        if (bAuth)
                        {
                            webProxy.UseDefaultCredentials = true;
                            webProxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        else
                        {
                            webProxy.UseDefaultCredentials = false;
                        }

                        handler.Proxy = webProxy;
                        handler.UseProxy = true;
                    }
                    else
                    {
                        // Clearing Proxy and turning UseProxy off keeps the handler from falling
                        // back to the system default proxy.
                        handler.Proxy = null;
                        handler.UseProxy = false;
                    }

                    using (var httpClient = new HttpClient(handler))
                    {
                        httpClient.Timeout = this.Timeout;

                        // Default headers are merged only at send time, so Accept does not appear
                        // in the request.Headers loop below and is not logged.
                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        var request = GetHttpRequest(authToken, content, ServiceURL, awsRegion);

                        // Headers whose lowercased name contains "auth" or "token" are left out of
                        // the log string, so Authorization and X-Amz-Security-Token values are not
                        // logged, while Host or X-Amz-Date are kept. Content headers such as
                        // Content-Type live on request.Content and are not listed.
                        foreach (var header in request.Headers)
                        {
                            if (!header.Key.ToLower().Contains("auth") && !header.Key.ToLower().Contains("token"))
                            {
                                if (string.IsNullOrEmpty(requestHeaders))
                                {
                                    requestHeaders = header.Key + ": " + GetHeaderValues(header.Value);
                                }
                                else
                                {
                                    requestHeaders += ", " + header.Key + ": " + GetHeaderValues(header.Value);
                                }
                            }
                        }

                        requestHeaders += string.Format(", Request Method: {0}", request.Method);
                        requestHeaders += string.Format(", Request URI: {0}", request.RequestUri);

                        if (!string.IsNullOrWhiteSpace(proxy))
                        {
                            requestHeaders += ", " + "Request Proxy: " + proxy;
                            requestHeaders += string.Format(", Auth Proxy: {0}", bAuth);
                        }

                        // Sending and reading go through Task.Run and Wait so the method stays
                        // synchronous. A timeout or network error surfaces as an
                        // AggregateException, which the catch below handles.
                        var t1 = Task.Run(() =>
                        {
                            return httpClient.SendAsync(request);
                        });
                        t1.Wait();
                        using (HttpResponseMessage response = t1.Result)
                        {
                            var t2 = Task.Run(() =>
                            {
                                return response.Content.ReadAsStringAsync();
                            });
                            t2.Wait();
                            responseString = t2.Result;

                            // Nothing here throws on a status code: a 400 or 500 returns normally,
                            // and PutRecord handles it.
                            result = response.StatusCode;

                            // Only response headers are listed; content headers such as
                            // Content-Type are not.
                            foreach (var header in response.Headers)
                            {
                                if (string.IsNullOrEmpty(responseHeaders))
                                {
                                    responseHeaders = header.Key + ": " + GetHeaderValues(header.Value);
                                }
                                else
                                {
                                    responseHeaders += ", " + header.Key + ": " + GetHeaderValues(header.Value);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After Wait, ex is usually an AggregateException, so the inner exception message
                // holds the real cause. Any headers gathered before the failure are added for
                // context.
                string logError = "AwsKinesisHttpClient PUT Request Exception: " + ex.Message;

                if (ex.InnerException != null)
                    logError += ", Inner Exception: " + ex.InnerException.Message;

                if (!string.IsNullOrEmpty(requestHeaders))
                    logError += ", Request Headers: " + requestHeaders;

                if (!string.IsNullOrEmpty(responseHeaders))
                    logError += ", Response Headers: " + responseHeaders;

                LOG.Error(logError);
                EventLogUtils.WriteEntryInEvents(logError, EventLogEntryType.Information, WindowsEventCodes.TA_SUBMISSION_FAILURE_PUT_TO_KINESIS, ProviderName, EventLogEntryType.Error);

                // Because the exception is rethrown, PutRecord never builds a result for a
                // transport failure.
                throw ex;
            }

            return Tuple.Create(result, responseHeaders, requestHeaders);
        }
    }
}
