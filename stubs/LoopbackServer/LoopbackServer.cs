// Stand-in for AWS Kinesis, Cognito Identity and the HTTP API gateway, for tests and examples.
// It listens on http://127.0.0.1:<port>/ and answers:
//   POST X-Amz-Target AWSCognitoIdentityService.GetId / .GetCredentialsForIdentity (JSON 1.1)
//   POST X-Amz-Target Kinesis_20131202.PutRecord (JSON 1.1, Data base64), as the AWS SDK sends it
//   PUT  any other path with {"Data":"<base64>","PartitionKey":"..."} (the API gateway)
//   GET /records, DELETE /records, POST /refuse?on=true|false (control, for other processes)
// Under Mono, HttpListener itself answers 411 to a POST without Content-Length, so send a body
// (curl -d '' ..., or HttpClient with empty StringContent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class LoopbackServer : IDisposable
    {
        public const string ShardId = "shardId-000000000000";

        private readonly object _lock = new object();
        private readonly List<Record> _records = new List<Record>();
        private readonly Dictionary<string, string> _identityByPool = new Dictionary<string, string>();
        private HttpListener _listener;
        private Thread _loop;
        private long _sequence;
        private volatile bool _refusePuts;

        public LoopbackServer(int port)
        {
            Port = port;
        }

        public int Port { get; }

        /// <summary>http://127.0.0.1:&lt;port&gt;/</summary>
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>When true, PutRecord and gateway PUTs answer 500 InternalFailure and store nothing.</summary>
        public bool RefusePuts
        {
            get { return _refusePuts; }
            set { _refusePuts = value; }
        }

        /// <summary>Optional: receives one line per request handled.</summary>
        public Action<string> Log { get; set; }

        /// <summary>A snapshot of the records stored so far, oldest first.</summary>
        public List<Record> Records
        {
            get { lock (_lock) return _records.ToList(); }
        }

        public void ClearRecords()
        {
            lock (_lock) _records.Clear();
        }

        public void Start()
        {
            if (_listener != null)
                return;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            var listener = _listener;
            _loop = new Thread(() => Serve(listener)) { IsBackground = true, Name = "LoopbackServer:" + Port };
            _loop.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            if (listener == null)
                return;
            _listener = null;
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
            _loop?.Join(TimeSpan.FromSeconds(5));
            _loop = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 500;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string target = request.Headers["X-Amz-Target"];
                string path = request.Url.AbsolutePath;
                string method = request.HttpMethod.ToUpperInvariant();

                Reply reply;
                if (method == "POST" && !string.IsNullOrEmpty(target))
                    reply = HandleTarget(target, path, body);
                else if (path == "/records" && method == "GET")
                    reply = Json(200, JArray.FromObject(Records.Select(r => new
                    {
                        r.Path, r.StreamName, r.PartitionKey,
                        Data = r.Data == null ? null : Convert.ToBase64String(r.Data)
                    })));
                else if (path == "/records" && method == "DELETE")
                {
                    ClearRecords();
                    reply = Json(200, new JObject { ["Cleared"] = true });
                }
                else if (path == "/refuse" && method == "POST")
                    reply = HandleRefuse(request.QueryString["on"]);
                else if (method == "PUT")
                    reply = HandlePut(path, body, false);
                else
                    reply = Error(404, "NotFoundException", "No route for " + method + " " + path);

                status = reply.Status;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                response.Headers["x-amzn-RequestId"] = Guid.NewGuid().ToString();
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Log?.Invoke("error handling request: " + ex.Message);
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
                Log?.Invoke(request.HttpMethod + " " + request.Url.PathAndQuery + " " + request.Headers["X-Amz-Target"] + " -> " + status);
            }
        }

        /// <summary>
        /// Unlike AWS, which rejects a request whose Signature Version 4 signature does not verify,
        /// this stub never reads or checks the Authorization or X-Amz-Security-Token headers, so
        /// any credentials or none are accepted.
        /// </summary>
        private Reply HandleTarget(string target, string path, string body)
        {
            switch (target)
            {
                case "AWSCognitoIdentityService.GetId":
                    return HandleGetId(body);
                case "AWSCognitoIdentityService.GetCredentialsForIdentity":
                    return HandleGetCredentials(body);
                case "Kinesis_20131202.PutRecord":
                    return HandlePut(path, body, true);
                default:
                    return Error(400, "UnknownOperationException", "Operation not supported by the loopback server: " + target);
            }
        }

        private Reply HandleGetId(string body)
        {
            var json = ParseObject(body);
            string pool = (string)json?["IdentityPoolId"];
            if (string.IsNullOrEmpty(pool))
                return Error(400, "InvalidParameterException", "IdentityPoolId is required");

            string id;
            lock (_lock)
            {
                // Here one pool always maps to the same IdentityId and any Logins in the body are
                // ignored, unlike Cognito, where each unauthenticated GetId call creates a new
                // identity.
                if (!_identityByPool.TryGetValue(pool, out id))
                {
                    int colon = pool.IndexOf(':');
                    string region = colon > 0 ? pool.Substring(0, colon) : "us-east-1";
                    id = region + ":" + Guid.NewGuid();
                    _identityByPool[pool] = id;
                }
            }
            return Json(200, new JObject { ["IdentityId"] = id });
        }

        private Reply HandleGetCredentials(string body)
        {
            var json = ParseObject(body);
            string id = (string)json?["IdentityId"];
            // Any non-empty IdentityId gets fresh credentials here, unlike Cognito, which answers
            // ResourceNotFoundException for an identity it did not issue.
            if (string.IsNullOrEmpty(id))
                return Error(400, "InvalidParameterException", "IdentityId is required");

            long expiration = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            return Json(200, new JObject
            {
                ["IdentityId"] = id,
                ["Credentials"] = new JObject
                {
                    ["AccessKeyId"] = "ASIA" + RandomText(16).ToUpperInvariant(),
                    ["SecretKey"] = RandomText(40),
                    ["SessionToken"] = RandomText(120),
                    ["Expiration"] = expiration
                }
            });
        }

        /// <summary>A Kinesis PutRecord (StreamName required) or a gateway PUT (StreamName optional).</summary>
        private Reply HandlePut(string path, string body, bool streamRequired)
        {
            if (RefusePuts)
                return Error(500, "InternalFailure", "Puts are refused (RefusePuts is on)");

            var json = ParseObject(body);
            if (json == null)
                return Error(400, "SerializationException", "The request body is not a JSON object");
            string stream = (string)json["StreamName"];
            string key = (string)json["PartitionKey"];
            string data = (string)json["Data"];
            // Any StreamName is stored as given, unlike Kinesis, which answers
            // ResourceNotFoundException for a stream that does not exist; the 1 MiB limit Kinesis
            // puts on Data is not checked either.
            if ((streamRequired && string.IsNullOrEmpty(stream)) || string.IsNullOrEmpty(key) || data == null)
                return Error(400, "ValidationException", (streamRequired ? "StreamName, " : "") + "PartitionKey and Data are required");
            byte[] bytes = FromBase64(data);
            if (bytes == null)
                return Error(400, "SerializationException", "Data is not valid base64");

            return Json(200, Store(path, stream, key, bytes));
        }

        private Reply HandleRefuse(string on)
        {
            bool value;
            if (!bool.TryParse(on, out value))
                return Error(400, "ValidationException", "Use /refuse?on=true or /refuse?on=false");
            RefusePuts = value;
            return Json(200, new JObject { ["RefusePuts"] = value });
        }

        private JObject Store(string path, string stream, string key, byte[] data)
        {
            long sequence = Interlocked.Increment(ref _sequence);
            lock (_lock)
                _records.Add(new Record { Path = path, StreamName = stream, PartitionKey = key, Data = data });
            return new JObject
            {
                ["SequenceNumber"] = sequence.ToString(),
                ["ShardId"] = ShardId
            };
        }

        private static JObject ParseObject(string body)
        {
            try
            {
                return JsonConvert.DeserializeObject(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static byte[] FromBase64(string text)
        {
            try { return Convert.FromBase64String(text); }
            catch (FormatException) { return null; }
        }

        private static string RandomText(int length)
        {
            var sb = new StringBuilder();
            while (sb.Length < length)
                sb.Append(Guid.NewGuid().ToString("N"));
            return sb.ToString(0, length);
        }

        private static Reply Json(int status, JToken body)
        {
            return new Reply { Status = status, Body = body.ToString(Formatting.None) };
        }

        private static Reply Error(int status, string type, string message)
        {
            return Json(status, new JObject { ["__type"] = type, ["message"] = message });
        }

        private class Reply
        {
            public int Status;
            public string ContentType = "application/x-amz-json-1.1";
            public string Body;
        }
    }
}
