/*
 * Uploads one decrypted analytics file as a single Kinesis record. It tries an HTTP gateway client
 * first and, if allowed by configuration, falls back to the AWS SDK Kinesis client signed with
 * Cognito identity-pool credentials. InternalUploadFile decrypts the file into memory and passes
 * it to APIGatewayPut and then possibly KinesisPut; each of these compresses or copies the payload
 * and calls a put method that loops over retry passes. Within a pass, each configured proxy is
 * tried plainly, then, if the failure marks it as an authenticating proxy, under the impersonated
 * console user and under machine credentials, and finally a direct connection is tried. Every
 * attempt records its outcome in a per-instance device-policy record and in a static decision
 * object shared by all instances, and the policy record is saved after each upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using TouchpointAnalyticsClientAPI.Code.Cloud.Amazon;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseIPC.NamePipe;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

using Thread = System.Threading.Thread;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    /// <summary>
    /// Cloud client whose real work is in InternalUploadFile, where each file becomes one Kinesis
    /// record. Each instance keeps its own SDK client, gateway client, credentials and policy
    /// record, but the proxy decision object sits in a static field, so every instance in the
    /// process reads and writes the same one.
    /// </summary>
    public partial class AwsKinesisClient : CloudClient
    {
        /// <summary>
        /// SDK client signed by the Cognito credentials below and bound to the region from the
        /// properties; only KinesisPutRecordRequest uses it, and its configured service URL is what
        /// the proxy list is looked up for.
        /// </summary>
        private AmazonKinesisClient _kinesisClient;
        /// <summary>
        /// Gateway client whose ServiceURL is reassigned at the start of every
        /// KinesisAPIGatewayPutRecord call, from the open, IAM-signed or secured configuration key
        /// depending on the auth token, so its value depends on the most recent call.
        /// </summary>
        private AwsKinesisHttpClient _kinesisHttpClient;
        /// <summary>
        /// Identity-pool credentials shared by the SDK Kinesis client and by the per-proxy Cognito
        /// clients; their IdentityPoolId is what every GetId request asks for, and they are
        /// refreshed on later Kinesis retry passes.
        /// </summary>
        private CognitoAWSCredentials _credentials;
        private IAmazonProperties _props;
        /// <summary>
        /// Used as the source name for every Windows event log entry written by this class.
        /// </summary>
        public static readonly string ProviderName = "APIGatewayKinesisProxy";
        /// <summary>
        /// Outcome record for the current upload: which policy and proxy path worked, or which
        /// error code was hit. It is created lazily, reused across uploads and saved in
        /// InternalUploadFile's finally block.
        /// </summary>
        private TACDevicePolicy _tacDevicePolicy;
        /// <summary>
        /// Static and shared across all instances; it is set only in CreateTACDevicePolicyInstance,
        /// so that method must run before any helper below dereferences it, which the constructor
        /// guarantees.
        /// </summary>
        private static ProxyOutputDecision _proxyOutputDecision = null;

        /// <summary>
        /// Records a failure code on the policy record. The policy value is recomputed only when
        /// both the proxy entry and a non-blank proxy string are given. The no-internet and
        /// direct-connection callers pass neither, so those paths keep the previous policy value
        /// and change only the error code and message.
        /// </summary>
        private static void SetTAIProxyErrorResult(ref TACDevicePolicy _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum _policyErrorCode, ProxyList ProxyInfo = null, string UsedProxy = "")
        {
            try
            {
                if(ProxyInfo != null && !String.IsNullOrWhiteSpace(UsedProxy))
                {
                    //Set policy value if error is generated at Switch2Direct or Proxy
                    _tacDevicePolicy.PolicyValue = _tacDevicePolicy.GetCurrentValue(ProxyInfo.ListOfProxy, UsedProxy, "|", "NA");
                }
                // The numeric code comes from the enum's GetHashCode, while the message field
                // keeps the enum value itself.
                _tacDevicePolicy.PolicyErrorCode = _policyErrorCode.GetHashCode();
                _tacDevicePolicy.PolicyErrorMsg = _policyErrorCode;
            }
            catch (Exception ex)
            {
                LOG.Error("Error occured while setting TAI proxy error result: " + ex.Message);
            }
        }

        /// <summary>
        /// SDK path. It first obtains a Cognito identity through each proxy, then puts the record
        /// through the proxies and finally directly, with up to the given number of passes for each
        /// phase. It returns the last PutRecord response seen, which may be null or non-OK, and
        /// adjusts the policy value in its finally block. The proxy lambdas capture getIDResponse,
        /// response and the retry locals, so values they assign are seen by the enclosing while
        /// conditions after each enumeration.
        /// </summary>
        PutRecordResponse KinesisPutRecordRequest(string streamName, string callerMRUIdentity, MemoryStream data, int retries)
        {
            List<ProxyList> listOfProxies = null;
            CognitoAWSCredentials cognitoCredentials;
            AmazonCognitoIdentityConfig cognitoConfig;
            int counter;
            GetIdResponse getIDResponse = null;
            int cValretry;
            bool bValretry;
            PutRecordRequest putRequest;
            PutRecordResponse response = null;
            string UsedProxy = String.Empty;
            try
            {
                counter = 0;
                cValretry = 0;
                bValretry = false;
                cognitoCredentials = _credentials;
                // Cognito config is used for two things: working out the Cognito endpoint URL, so
                // the proxy list can be looked up for it, and building the per-attempt identity
                // clients. The region is fixed to us-east-1, matching the region the credentials
                // are built for in the constructor.
                cognitoConfig = new AmazonCognitoIdentityConfig
                {
                   
                    Timeout = TimeSpan.FromMinutes(1),
                    RegionEndpoint = RegionEndpoint.GetBySystemName("us-east-1")
                };

                // The partition key is computed once per call, so every proxy, retry and direct
                // attempt in this call sends the same key and the same data stream.
                putRequest = new PutRecordRequest
                {
                    StreamName = streamName,
                    Data = data,
                    PartitionKey = GetPartitionKey()
                };
                // With no internet the whole body is skipped, the else branch records NoInternet,
                // and the method returns a null response.
                if (NetworkUtils.HasInternetConnection)
                {
                    //Cognito getId request
                    while (getIDResponse == null && ++counter <= retries)
                    {
                        LOG.Info(String.Format("Retry : {0}", counter));
                        // The wait before each pass is computed from the pass number and
                        // HttpHandler's min and max delay constants, and it applies to the first
                        // pass as well.
                        SystemManager.Instance.SleepIfNotRunning(HttpHandler.GetExponentialDuration(counter, HttpHandler.MinExponentialDelayMS, HttpHandler.MaxExponentialDelayMS));
                        listOfProxies = Proxy.GetAllProxyURLList(cognitoConfig.DetermineServiceURL()) ?? new List<ProxyList>();

                        // GetId is attempted only through proxies here. When no proxy is
                        // configured for the Cognito URL, the loop breaks and the code goes
                        // straight to the Kinesis phase without a GetId call.
                        if (listOfProxies != null && listOfProxies.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("Cognito URL : " + cognitoConfig.DetermineServiceURL());
                            // The store file name is "Cognito" plus the caller identity plus
                            // ".xml" in the MRU folder; for an identity "X" this gives
                            // CognitoX.xml. String.Format has no placeholders here, so it returns
                            // the concatenation unchanged.
                            MRUXmlFileStore<ProxyList> SuccessfulProxyList = new MRUXmlFileStore<ProxyList>(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, String.Format("Cognito" + callerMRUIdentity + ".xml")));
                            // The foreach body is empty: all attempts happen inside the lambda
                            // that TryNextAction receives for each proxy entry. Returning true
                            // reports success for that entry, and returning false lets the
                            // sequence move on.
                            foreach (ProxyList triedProxy in new MRUAction<ProxyList>(listOfProxies, new ProxyObjectComparer(), SuccessfulProxyList).TryNextAction((proxyInfo) =>
                            {
                                // Iterate through the list of len proxies from MRU
                                foreach (string proxy in proxyInfo.ListOfProxy ?? new List<string>())
                                {
                                    if (!String.IsNullOrWhiteSpace(proxy))
                                    {

                                        // Reset for each proxy string, so a 407/NTLM finding for
                                        // one proxy never carries over to the next.
                                        bool ProxyWithAuth = false;
                                        #region Without Authentication Proxy

                                        LOG.Warn("Trying Without Auth Proxy...");
                                        try
                                        {
                                            UsedProxy = proxy;
                                            LOG.Info("Cognito webProxy used : " + proxy);
                                            // The plain attempt passes false for computer
                                            // authentication. The Cognito client is built inside
                                            // this using block so that GetId runs while this proxy
                                            // setting is in place.
                                            using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: false))
                                            {
                                                LOG.Info(String.Format("Cognito webProxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                var cognitoClient = new AmazonCognitoIdentityClient(cognitoCredentials, cognitoConfig);
                                                getIDResponse = cognitoClient.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                if (getIDResponse != null)
                                                {
                                                    // Only HTTP 200 counts as success. A non-OK response
                                                    // is logged and the lambda moves on to the next
                                                    // proxy, and because getIDResponse is now non-null,
                                                    // the outer while loop ends after this enumeration.
                                                    if (getIDResponse.HttpStatusCode == HttpStatusCode.OK)
                                                    {
                                                        LOG.Info("Cognito responded with Proxy " + proxy + ", break, now upload data");
                                                        SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                    }
                                                }

                                            }
                                        }
                                        catch (WebException webEx)
                                        {
                                            // The failure is recorded against this proxy before
                                            // the response is inspected. Casting a null Response
                                            // gives null without error, and the check below guards
                                            // the protocol probe.
                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                            HttpWebResponse webResponse = (HttpWebResponse)webEx.Response;
                                            if (webEx.Response != null)
                                            {
                                                // Whether the proxy is treated as authenticating
                                                // comes entirely from
                                                // CheckValidNTMLAuthProxyProtocol on the error
                                                // response. When there is no response, the flag
                                                // stays false and the authenticated attempts are
                                                // skipped.
                                                ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);

                                            }
                                            LOG.Warn("Cognito GetID web exception occured, Details: " + webEx.Message);
                                        }
                                        catch (Exception ex)
                                        {
                                            // The SDK may wrap the transport failure, so the inner
                                            // exception is unwrapped to find a WebException with
                                            // an error response to probe.
                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                            string PostException = "Cognito GetID exception, continue with different proxy + " + ex.Message;
                                            if (ex.InnerException != null)
                                            {
                                                WebException WE = ex.InnerException as System.Net.WebException;
                                                if (WE != null)
                                                {
                                                    HttpWebResponse httpResponse = (HttpWebResponse)WE.Response;
                                                    if (WE.Response != null)
                                                    {
                                                        ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(httpResponse);
                                                    }
                                                }
                                                PostException = PostException + ", Inner Exception: " + ex.InnerException.Message;
                                            }
                                            LOG.Warn(PostException);
                                        }
                                        #endregion

                                        LOG.Warn(String.Format("Use Auth Proxy: {0}", ProxyWithAuth));

                                        // When the proxy is authenticating, the user-credential
                                        // attempt and then the machine-credential attempt are each
                                        // made if enabled. If the user attempt does not return
                                        // true, the machine attempt still runs for the same proxy.
                                        if (ProxyWithAuth)
                                        {
                                            //user authentication proxy starts here
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");
                                                try
                                                {
                                                    SafeTokenHandle safeTokenHandle;
                                                    // WTSQueryUserToken returns the primary token of the
                                                    // user logged on to the given session. It needs the
                                                    // calling process to hold the TCB privilege, as a
                                                    // service account running as LocalSystem does, and
                                                    // it fails when no user is logged on to that
                                                    // session.
                                                    uint dwSessionId = 0;
                                                    dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                    LOG.Warn(string.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                    var returnValue = WTSQueryUserToken(dwSessionId, out safeTokenHandle);
                                                    LOG.Warn("Logon User Token called.");

                                                    // On failure the Win32 error code is logged and this
                                                    // proxy gets no user-credential attempt.
                                                    // SetLastError on the import is what makes
                                                    // GetLastWin32Error meaningful here.
                                                    if (!returnValue)
                                                    {
                                                        int ret = Marshal.GetLastWin32Error();
                                                        LOG.Warn(string.Format("Logon User Token failed with error code : {0}", ret));
                                                    }
                                                    else
                                                    {
                                                        using (safeTokenHandle)
                                                        {
                                                            LOG.Warn("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                            LOG.Warn(string.Format("Value of Windows NT token: {0}", safeTokenHandle));

                                                            // Check the identity.
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                            // The identity is built from the raw token handle
                                                            // while safeTokenHandle is still alive, since the
                                                            // outer using block disposes it afterwards.
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                //authorization sucessful, go, get data
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    try
                                                                    {
                                                                        UsedProxy = proxy;
                                                                        LOG.Info("Cognito webProxy used : " + proxy);
                                                                        using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: true))
                                                                        {
                                                                            LOG.Info(String.Format("Cognito webProxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                                            var cognitoClient = new AmazonCognitoIdentityClient(cognitoCredentials, cognitoConfig);
                                                                            getIDResponse = cognitoClient.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                                        LOG.Warn("Cognito GetID exception, continue with different proxy + " + ex.Message);
                                                                    }
                                                                }
                                                            }
                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);
                                                            // The response is checked after leaving
                                                            // impersonation, so SetTAIProxyResult and the
                                                            // success return run under the service's own
                                                            // identity.
                                                            if (getIDResponse != null)
                                                            {
                                                                if (getIDResponse.HttpStatusCode == HttpStatusCode.OK)
                                                                {
                                                                    LOG.Info("Cognito responded with Proxy " + proxy + ", break, now upload data");
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    return true;
                                                                }
                                                                else
                                                                {
                                                                    LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                    // Something went horribly wrong.
                                                }
                                            }
                                            //user authentication proxy ends here

                                            //Computer authentication proxy starts here
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                try
                                                {
                                                    UsedProxy = proxy;
                                                    LOG.Info("Cognito webProxy used : " + proxy);
                                                    using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: true))
                                                    {
                                                        LOG.Info(String.Format("Cognito webProxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                        var cognitoClient = new AmazonCognitoIdentityClient(cognitoCredentials, cognitoConfig);
                                                        getIDResponse = cognitoClient.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                        if (getIDResponse != null)
                                                        {
                                                            if (getIDResponse.HttpStatusCode == HttpStatusCode.OK)
                                                            {
                                                                LOG.Info("Cognito responded with Proxy " + proxy + ", break, now upload data");
                                                                SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                return true;
                                                            }
                                                            else
                                                            {
                                                                LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                    LOG.Warn("Cognito GetID exception, continue with different proxy + " + ex.Message);
                                                }
                                            }
                                            //Computer authentication proxy ends here
                                        }
                                    }
                                }
                                // Every proxy string in this entry failed or was skipped, so
                                // TryNextAction is told this entry did not succeed.
                                return false;
                            }))
                                { }
                        }
                        else
                        {
                            // Breaking here abandons the remaining GetId passes, because the proxy
                            // list for the Cognito URL is empty.
                            LOG.Info("No Proxy found for Cognito, break out from cognito loop");
                            break;
                        }
                    }
                    // Reset so the Kinesis phase gets its own full count of retries, whatever the
                    // Cognito phase used.
                    counter = 0;

                    //Cognito getId request ends
                    if (response == null)
                    {
                        LOG.Info("response is null");
                    }

                    #region Without Auth Proxy and Default setting
                    // Kinesis passes continue only while no response object has been received. A
                    // non-OK response ends the loop just as a success does.
                    while (response == null && ++counter <= retries)
                    {
                        LOG.Info(String.Format("Retry : {0}", counter));
                        // From the second pass on, the Cognito identity is refreshed synchronously
                        // before retrying; Wait blocks this thread until the refresh completes or
                        // throws into the outer catch.
                        if (counter > 1)
                        {
                            _credentials.RefreshIdentityAsync().Wait();
                        }
                        // Proxies are looked up for the SDK client's own endpoint URL. Unlike the
                        // Cognito lookup there is no empty-list substitute, so a null result skips
                        // straight to the direct attempt.
                        listOfProxies = Proxy.GetAllProxyURLList(_kinesisClient.Config.DetermineServiceURL());
                        if (listOfProxies != null && listOfProxies.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true; 
                            LOG.Info("kinesis url : " + _kinesisClient.Config.DetermineServiceURL());
                            // Uses a separate store file, "Kinesis" plus the caller identity, so
                            // results for the Cognito endpoint and the Kinesis endpoint are kept
                            // apart.
                            MRUXmlFileStore<ProxyList> SuccessfulProxyList = new MRUXmlFileStore<ProxyList>(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, String.Format("Kinesis" + callerMRUIdentity + ".xml")));
                            foreach (ProxyList triedProxy in new MRUAction<ProxyList>(listOfProxies, new ProxyObjectComparer(), SuccessfulProxyList).TryNextAction((proxyInfo) =>
                            {
                                // Iterate through the list of len proxies from MRU
                                foreach (string proxy in proxyInfo.ListOfProxy ?? new List<string>())
                                {
                                    if (!String.IsNullOrWhiteSpace(proxy))
                                    {
                                        // The certificate retry budget is per proxy: cValretry
                                        // starts at 0 for each proxy string.
                                        cValretry = 0;
                                        bool ProxyWithAuth = false;
                                        #region Without Authentication Proxy

                                        LOG.Warn("Trying Without Auth Proxy...");
                                        // This do-while repeats only when
                                        // HandleCertificateException returns true. Because of the
                                        // ++cValretry < 2 test, only the first WebException can
                                        // ask for a repeat (count 1); a second one makes the count
                                        // 2. Each plain attempt therefore runs at most twice.
                                        do
                                        {
                                            bValretry = false;
                                            try
                                            {
                                                LOG.Info("Proxy used : " + proxy);
                                                using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: false))
                                                {
                                                    LOG.Info(String.Format("Proxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                    // The same PutRecordRequest object is sent on every
                                                    // attempt in this method.
                                                    response = _kinesisClient.PutRecord(putRequest);

                                                    if (response != null)
                                                    {
                                                        /**
                                                         * We can successfully connect to kinesis stream
                                                         */
                                                        if (response.HttpStatusCode == HttpStatusCode.OK)
                                                        {
                                                            SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                            return true;
                                                        }
                                                        LOG.Info(String.Format("Kinesis Put Record httpresponse : {0}", response.HttpStatusCode));
                                                    }
                                                }

                                            }
                                            catch (AmazonKinesisException Ke)
                                            {
                                                // Kinesis-level errors are recorded as
                                                // ProxySuccessFailed, since the proxy carried the
                                                // request. A 407 status marks the proxy as
                                                // authenticating. If an inner WebException with a
                                                // response exists, the protocol check runs after
                                                // that and its result replaces the flag.
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.ProxySuccessFailed, proxyInfo, proxy);
                                                String PutRecordFailureMessage = "Amazon Kinesis Exception Without Auth Proxy when trying to retrieve remote content. Details: " + Ke.Message + " .";
                                                if (Ke.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                                {
                                                    ProxyWithAuth = true;
                                                }
                                                if (Ke.InnerException != null)
                                                {
                                                    WebException WE = Ke.InnerException as System.Net.WebException;
                                                    if (WE != null)
                                                    {
                                                        HttpWebResponse httpResponse = (HttpWebResponse)WE.Response;
                                                        if (WE.Response != null)
                                                        {
                                                            ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(httpResponse);
                                                        }
                                                    }
                                                    PutRecordFailureMessage = PutRecordFailureMessage + ", Inner Exception: " + Ke.InnerException.Message;
                                                }
                                                LOG.Warn(PutRecordFailureMessage);
                                            }
                                            catch (WebException we)
                                            {
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.ProxySuccessFailed, proxyInfo, proxy);
                                                if (++cValretry < 2)
                                                {
                                                    bValretry = HttpHandler.HandleCertificateException(we, streamName);
                                                }
                                                HttpWebResponse httpResponse = (HttpWebResponse)we.Response;
                                                if (we.Response != null)
                                                {
                                                    ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(httpResponse);
                                                }
                                                LOG.Warn("Web Exception Without Auth Proxy when trying to retrieve remote content. Details: " + we.Message + " .");
                                            }
                                            catch (Exception ex)
                                            {
                                                // Errors that are neither Kinesis nor web exceptions
                                                // are recorded as NoProxySucessful, and only their
                                                // inner WebException response is probed for NTLM.
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                String PutRecordFailureMessage = "General Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message;
                                                if (ex.InnerException != null)
                                                {
                                                    WebException WE = ex.InnerException as System.Net.WebException;
                                                    if (WE != null)
                                                    {
                                                        HttpWebResponse httpResponse = (HttpWebResponse)WE.Response;
                                                        if (WE.Response != null)
                                                        {
                                                            ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(httpResponse);
                                                        }
                                                    }
                                                    PutRecordFailureMessage = PutRecordFailureMessage + ", Inner Exception: " + ex.InnerException.Message;
                                                }
                                                LOG.Warn(PutRecordFailureMessage);
                                            }

                                        } while (bValretry);
                                        #endregion
                                        LOG.Warn(String.Format("Use Auth Proxy: {0}", ProxyWithAuth));

                                        if (ProxyWithAuth)
                                        {
                                            //user authentication proxy starts here
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");
                                                try
                                                {
                                                    SafeTokenHandle safeTokenHandle;
                                                    uint dwSessionId = 0;
                                                    dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                    LOG.Warn(string.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                    var returnValue = WTSQueryUserToken(dwSessionId, out safeTokenHandle);
                                                    LOG.Warn("Logon User Token called.");

                                                    if (!returnValue)
                                                    {
                                                        int ret = Marshal.GetLastWin32Error();
                                                        LOG.Warn(string.Format("Logon User Token failed with error code : {0}", ret));
                                                    }
                                                    else
                                                    {

                                                        using (safeTokenHandle)
                                                        {
                                                            LOG.Warn("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                            LOG.Warn(string.Format("Value of Windows NT token: {0}", safeTokenHandle));

                                                            // Check the identity.
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                //authorization sucessful, go, get data
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    // The user-credential attempt has its own
                                                                    // certificate retry budget, reset before the
                                                                    // impersonated do-while.
                                                                    cValretry = 0;
                                                                    do
                                                                    {
                                                                        bValretry = false;
                                                                        try
                                                                        {
                                                                            LOG.Info("Proxy used : " + proxy);
                                                                            using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: true))
                                                                            {
                                                                                LOG.Info(String.Format("Proxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                                                // The response is not checked inside the
                                                                                // impersonated block; it is examined below, after
                                                                                // the context has reverted.
                                                                                response = _kinesisClient.PutRecord(putRequest);
                                                                            }
                                                                        }
                                                                        catch (AmazonKinesisException Ke)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.ProxySuccessFailed, proxyInfo, proxy);
                                                                            LOG.Warn("Amazon Kinesis Exception User Auth Proxy when trying to retrieve remote content. Details: " + Ke.Message + " .");
                                                                        }
                                                                        catch (WebException we)
                                                                        {
                                                                            // Here the error is recorded only after the
                                                                            // certificate handler has been consulted; the plain
                                                                            // and machine paths record it first. In both orders
                                                                            // the handler is asked only on the first
                                                                            // WebException.
                                                                            if (++cValretry < 2)
                                                                            {
                                                                                bValretry = HttpHandler.HandleCertificateException(we, streamName);
                                                                            }
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.ProxySuccessFailed, proxyInfo, proxy);
                                                                            LOG.Warn("Web Exception User Auth Proxy when trying to retrieve remote content. Details: " + we.Message + " .");
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                                            LOG.Warn("General Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + ".");
                                                                        }
                                                                    } while (bValretry);
                                                                }
                                                            }
                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);
                                                            if (response != null)
                                                            {
                                                                /**
                                                                 * We can successfully connect to kinesis stream
                                                                 */
                                                                if (response.HttpStatusCode == HttpStatusCode.OK)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    return true;
                                                                }
                                                                LOG.Info(String.Format("Kinesis Put Record httpresponse : {0}", response.HttpStatusCode));
                                                            }
                                                        }
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                    // Something went horribly wrong.
                                                }
                                            }
                                            //user authentication proxy ends here

                                            //Computer authentication proxy starts here
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                // Machine-credential Kinesis attempt. It gets its
                                                // own certificate retry budget and runs even if the
                                                // impersonated attempt ran and failed.
                                                cValretry = 0;
                                                do
                                                {
                                                    bValretry = false;
                                                    try
                                                    {
                                                        LOG.Info("Proxy used : " + proxy);
                                                        using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: true))
                                                        {
                                                            LOG.Info(String.Format("Proxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                            response = _kinesisClient.PutRecord(putRequest);
                                                            if (response != null)
                                                            {
                                                                /**
                                                                 * We can successfully connect to kinesis stream
                                                                 */
                                                                if (response.HttpStatusCode == HttpStatusCode.OK)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    return true;
                                                                }
                                                                LOG.Info(String.Format("Kinesis Put Record httpresponse : {0}", response.HttpStatusCode));
                                                            }
                                                        }
                                                    }
                                                    catch (AmazonKinesisException Ke)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.ProxySuccessFailed, proxyInfo, proxy);
                                                        LOG.Warn("Amazon Kinesis Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + Ke.Message + " .");
                                                    }
                                                    catch (WebException we)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.ProxySuccessFailed, proxyInfo, proxy);
                                                        if (++cValretry < 2)
                                                        {
                                                            bValretry = HttpHandler.HandleCertificateException(we, streamName);
                                                        }
                                                        LOG.Warn("Web Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + we.Message + " .");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                        LOG.Warn("General Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + ".");
                                                    }
                                                } while (bValretry);
                                            }
                                            //Computer authentication proxy ends here
                                        }
                                    }
                                }
                                // Every proxy string in this entry failed, so the next proxy entry
                                // from TryNextAction is tried.
                                return false;
                            }))
                                { }
                            // A successful proxy attempt returns here before the direct attempt.
                            // Any other outcome, including a non-OK response, falls through to the
                            // direct connection in the same pass.
                            if (response != null && response.HttpStatusCode == HttpStatusCode.OK)
                            {
                                return response;
                            }
                        }
                        /* check even direct connection using cognito pool id */
                        cValretry = 0;
                        // On success this does not return, but response is now non-null, so the
                        // enclosing while loop stops and the response reaches the return below.
                        do
                        {
                            bValretry = false;
                            try
                            {
                                LOG.Info("Trying default using cognito-poolId");
                                response = _kinesisClient.PutRecord(putRequest);
                                if (response != null && response.HttpStatusCode == HttpStatusCode.OK)
                                {
                                    // A direct success is recorded as GPO policy with value
                                    // "Direct" and flags HadDirectWorked on the shared decision.
                                    // This path does not call SetTAIProxyResult, so the error code
                                    // from earlier proxy failures stays on the record.
                                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.GPO;
                                    _tacDevicePolicy.CurrentValue = "Direct";
                                    _proxyOutputDecision.HadDirectWorked = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception type is passed to the certificate handler, but
                                // only on the first failure of this do-while, so the direct
                                // attempt runs at most twice per pass.
                                if (++cValretry < 2)
                                {
                                    bValretry = HttpHandler.HandleCertificateException(ex, streamName);
                                }
                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.DirectSwitchFailed);
                                LOG.Warn(String.Format("Kinesis Put Record Failure {0}", ex));
                            }
                        } while (bValretry);
                    }
                    #endregion
                }
                else
                {
                    SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoInternet);
                    LOG.Warn("No Internet Available");
                }

                // The finally block runs after this return value is taken, so the policy value
                // update happens before the caller sees the response.
                return response;
            }
            catch (Exception ex)
            {
                // After an unexpected exception, execution continues to the final return with
                // whatever response was last assigned, possibly null.
                LOG.Warn("Exception while Put-Record-Request.\n" + ex);
            }
            finally
            {
                var storedCurrentValue = "NA";
                // Example of the rule below: if GetPolicyValue returns "NA", the existing
                // PolicyValue is kept, or set to "NA" when it is blank. Any other returned value,
                // such as a "|"-joined proxy list, replaces PolicyValue. listOfProxies holds the
                // last lookup made, and may be null when no pass ran.
                var proxylistCurrentValue = _tacDevicePolicy.GetPolicyValue(listOfProxies, "|", storedCurrentValue, "GPO");
                _tacDevicePolicy.PolicyValue = proxylistCurrentValue == storedCurrentValue ? (String.IsNullOrWhiteSpace(_tacDevicePolicy.PolicyValue) ? storedCurrentValue : _tacDevicePolicy.PolicyValue) : proxylistCurrentValue;

            }
            return response;
        }

        /// <summary>
        /// Builds the partition key: optional deployer prefixes, then optional entitlement
        /// prefixes, each followed by "_", and then a fresh GUID. Example: a deployer prefix "d"
        /// and an entitlement prefix "e" give "d_e_" followed by a new GUID. With both options off
        /// or failing, the key is just a GUID.
        /// </summary>
        private string GetPartitionKey()
        {
            try
            {
                string partitionKey = string.Empty;
                // Each prefix section has its own try/catch, so a failure reading deployers leaves
                // the entitlement prefixes unaffected, and the reverse; a failure keeps whatever
                // that section had already appended.
                try
                {
                    #region read from deployers
                    var addDeployerPrefixToPartitionKey = TaConfigurationFile.Instance.ReadBool("transfer.addDeployerInPartitionKey");
                    // ReadBool returns a nullable value; a missing key (null) is treated the same
                    // as false.
                    if (addDeployerPrefixToPartitionKey != null && (bool)addDeployerPrefixToPartitionKey)
                    {
                        var deployerPrefixMaps = TaConfigurationFile.Instance.ReadList<DeployerPrefixMap>("transfer.deployerPrefixMap");
                        if (deployerPrefixMaps != null)
                        {
                            var deployers = TaInstallerUtils.GetDeployersValueInToLower();
                            foreach (var deployer in deployers)
                            {
                                // Matching ignores case on both sides. A deployer with no map
                                // entry is logged and skipped, so the key only ever contains
                                // prefixes defined in configuration, in the order the deployers
                                // are returned.
                                var deployerPrefixMap = deployerPrefixMaps.FirstOrDefault(x => x.Deployer.ToLower() == deployer.ToLower());
                                if (deployerPrefixMap == null)
                                {
                                    LOG.Error("No deployer prefix found in config for deployer - " + deployer);
                                    continue;
                                }
                                partitionKey += deployerPrefixMap.Prefix;
                                partitionKey += "_";
                            }
                        }
                        else
                        {
                            LOG.Info("Error when reading deployer prefix map. Skipped adding deployer prefixes to partition key");
                        }
                    }
                    else
                    {
                        LOG.Info("Skipped adding deployer prefixes to partition key.");
                    }
                    #endregion
                }
                // to skip adding deployer prefix, if any exception occurs
                catch (Exception exception)
                {
                    LOG.Error("Error while checking deployer prefixes for partition key - " + exception.Message);
                }
                
                try
                {
                    #region adding entitlement prefixes 
                    var addEntitlementPrefixToPartitionKey = TaConfigurationFile.Instance.ReadBool("transfer.addEntitlementInPartitionKey");
                    if (addEntitlementPrefixToPartitionKey != null && (bool)addEntitlementPrefixToPartitionKey)
                    {
                        // Entitlements are fetched before the map is read; if the helper returns
                        // null, the foreach throws and the catch below drops the entitlement
                        // prefixes.
                        var entitlements = new JwtTokenInformationHelper().GetEntitlements();

                        var entitlementPrefixMaps = TaConfigurationFile.Instance.ReadList<EntitlementPrefixMap>("transfer.entitlementPrefixMap");
                        if (entitlementPrefixMaps != null)
                        {
                            foreach (var entitlement in entitlements)
                            {
                                var entitlementPrefixMap = entitlementPrefixMaps.FirstOrDefault(x => x.Entitlement.ToLower() == entitlement.ToLower());
                                if (entitlementPrefixMap == null)
                                {
                                    LOG.Error("No entitlement prefix found in config for entitlement " + entitlement);
                                    continue;
                                }
                                partitionKey += entitlementPrefixMap.Prefix;
                                partitionKey += "_";
                            }
                        }
                        else
                        {
                            LOG.Error("Error while reading entitlement prefix map. Skipped adding entitlement prefixes to partition key.");
                        }
                    }
                    else
                    {
                        LOG.Info("Skipped adding entitlement prefixes to partition key.");
                    }
                    #endregion
                }                
                // to skip adding entitlement prefix, if any exception occurs
                catch (Exception exception)
                {
                    LOG.Error("Error while checking entitlement prefixes for partition key - " + exception.Message);
                }

                // The GUID suffix makes each key unique even when the prefixes are identical,
                // which spreads records across shards by hash.
                partitionKey += Guid.NewGuid().ToString();
                return partitionKey;
            }
            catch(Exception)
            {
                LOG.Error("Error when creating partitionKey. Returing default value.");
            }
            // Reached only if something outside the two inner try blocks throws; the key then
            // carries no prefixes.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Gateway path. It chooses a service URL from the auth token, then for each pass tries
        /// every proxy (plain, then user- and machine-authenticated when the proxy requires it) and
        /// then a direct connection. It returns as soon as a response has HTTP 200 plus a sequence
        /// number and shard id. Otherwise it returns the last response after writing the last
        /// recorded errors to the event log.
        /// </summary>
        KinesisPutRecordResponse KinesisAPIGatewayPutRecord(string callerMRUIdentity, MemoryStream data, int retries)
        {

            List<ProxyList> listOfProxies = null;
            int cValRetry = 0;
            bool bValRetry = false;
            KinesisPutRecordRequest putRequest;
            KinesisPutRecordResponse response = null;
            string UsedProxy = string.Empty;
            int retry = 0;
            // Only the most recent failure message of each kind survives, because each failure
            // overwrites the text; these are reported once, after all passes have failed.
            string proxyError = string.Empty;//it is used to log the error message in the logs
            string otherError = string.Empty;//it is used to log the error message in the logs

            // The token is read once here to choose the URL. The gateway client's ServiceURL must
            // be set before the proxy lookup, because proxies are resolved for that URL.
            var authToken = IDMTokenHelper.Get.GetAuthToken();

            if (string.IsNullOrEmpty(authToken))
            {
                // With no token the open gateway URL is used. Enrolled devices log this as a
                // warning and write a token-not-present event; other devices log it at debug
                // level.
                if (DaasHelper.DeviceIsEnrolled)
                {
                    var logInfo = "Device is enrolled to Daas but auth token not received. Uploading using open API gateway url";
                    LOG.Warn(logInfo);
					EventLogUtils.WriteEntryInEvents(logInfo, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TechpulseServiceTokenNotPresent, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Error);
				}
                else
                {
                    var logInfo = "Uploading using open API gateway url.";
                    LOG.Debug(logInfo);
                    EventLogUtils.WriteEntryInEvents(logInfo, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TechpulseDevice, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Error);
                }
                LOG.Info("Uploading to kinesis without auth token");
                _kinesisHttpClient.ServiceURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisOpenURL");
            }
            else
            {
                EventLogUtils.WriteEntryInEvents("Received auth token. Uploading using secured url", System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TechpulseServiceTokenPresent, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Error);
                LOG.Info("Uploading to kinesis using auth token");
                // A token recognised as SigV4 selects the IAM-signed URL; any other non-empty
                // token selects the secured URL.
                if (IDMTokenHelper.IsSigv4Token(authToken))
                {
                    _kinesisHttpClient.ServiceURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisSecuredIAMURL");
                }
				else
                {
                    _kinesisHttpClient.ServiceURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisSecuredURL");
                }
            }
            try
            {
                /**
                 * 0) Create listOfProxies - list of proxies
                 * 1) If no proxy, connect direct.
                 */

                putRequest = new KinesisPutRecordRequest
                {
                    Data = Convert.ToBase64String(data.ToArray()),
                    PartitionKey = GetPartitionKey()
                };
                if (NetworkUtils.HasInternetConnection)
                {
                    // Unlike the SDK path, this loop does not stop on a non-OK response: it exits
                    // only through a successful return or when all passes are used up. With
                    // retries = 2, the proxy-then-direct sequence runs at most twice.
                    while (++retry <= retries)
                    {
                        /* If we are not able to connect and if the all-proxy exists, then iterate through all the proxies
                         * in the listOfProxies to connect to AWS kinesis stream
                         * Connection Cases:
                         *   1) Successfully able to connect with proxy.
                         *   2) There are no proxies or failed to connect with proxy, then connect directly.
                         */
                        LOG.Info(String.Format("Retry : {0}", retry));
                        SystemManager.Instance.SleepIfNotRunning(HttpHandler.GetExponentialDuration(retry, HttpHandler.MinExponentialDelayMS, HttpHandler.MaxExponentialDelayMS));
                        // A token that was present at the start is re-read on every pass, so a
                        // renewed token is used on retries. If there was no token at the start,
                        // every pass stays tokenless and keeps the open URL.
                        if (!string.IsNullOrEmpty(authToken))
                        {
                            //get latest authToken. For this request the auth token would be already present. Only if the request fails, we would again refetch the auth token.
                            authToken = IDMTokenHelper.Get.GetAuthToken();
                        }
                        // The proxy list is looked up for the URL chosen above. A null or empty
                        // list skips straight to the direct attempt for this pass.
                        listOfProxies = Proxy.GetAllProxyURLList(_kinesisHttpClient.ServiceURL);
                        if (listOfProxies != null && listOfProxies.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("kinesis url : " + _kinesisHttpClient.ServiceURL);
                            // The store file is chosen from the caller identity, so compressed and
                            // uncompressed payloads keep separate records of which proxies worked.
                            MRUXmlFileStore<ProxyList> SuccessfulProxyList = new MRUXmlFileStore<ProxyList>(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, String.Format("Kinesis" + callerMRUIdentity + ".xml")));
                            foreach (ProxyList triedProxy in new MRUAction<ProxyList>(listOfProxies, new ProxyObjectComparer(), SuccessfulProxyList).TryNextAction((proxyInfo) =>
                            {
                                // Iterate through the list of len proxies from MRU
                                foreach (string proxy in proxyInfo.ListOfProxy ?? new List<string>())
                                {
                                    if (!String.IsNullOrWhiteSpace(proxy))
                                    {
                                        bool ProxyWithAuth = false;
                                        #region Without Authentication Proxy

                                        LOG.Warn("Trying Without Auth Proxy...");
                                        cValRetry = 0;
                                        do
                                        {
                                            bValRetry = false;
                                            try
                                            {
                                                LOG.Info("Proxy used : " + proxy);
                                                using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: false))
                                                {
                                                    LOG.Info(String.Format("Proxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                    // The client receives the proxy string itself along
                                                    // with the token and region. The final argument is
                                                    // false here and true on the user- and
                                                    // machine-authenticated attempts.
                                                    response = _kinesisHttpClient.PutRecord(putRequest, authToken, proxy, _props.AwsRegionEndpoint, false);
                                                    if (response != null)
                                                    {
                                                        /**
                                                            * We can successfully connect to kinesis stream
                                                            */
                                                        if (response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                                        {
                                                            SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                            var info = String.Format("Kinesis Put Record successful without using Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                            LOG.Warn(info ?? "");
                                                            // Event entries are written only on the first pass,
                                                            // whatever the outcome, so later passes only log to
                                                            // the file.
                                                            if (retry == 1)
                                                            {
                                                                EventLogUtils.WriteEntryInEvents(info, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                            }
                                                            return true;
                                                        }

                                                        var logInfo = String.Format("Kinesis Put Record without using Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                        LOG.Warn(logInfo);
                                                        if (retry == 1)
                                                        {
                                                            EventLogUtils.WriteEntryInEvents(logInfo, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                        }
                                                    }
                                                }

                                            }
                                            catch (WebException webex)
                                            {
                                                HttpWebResponse webResponse = (HttpWebResponse)webex.Response;
                                                if (webex.Response != null)
                                                {
                                                    ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                }
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                proxyError = "Kinesis Put Record Failure without using Auth Proxy, WebException: " + webex.Message;
                                                if (webex.InnerException != null)
                                                {
                                                    // For a TLS trust failure the device's current UTC
                                                    // time is added to the message, so a wrong device
                                                    // clock can be spotted in the log.
                                                    if (webex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                    {
                                                        proxyError += (string.Format(", Device Current DateTime: {0}", DateTime.UtcNow));
                                                    }
                                                    proxyError = proxyError + ", Inner Exception: " + webex.InnerException.Message;
                                                    // The certificate handler is consulted only when the
                                                    // WebException has an inner exception, and only on
                                                    // the first such failure for this proxy, so each
                                                    // plain attempt runs at most twice.
                                                    if (++cValRetry < 2)
                                                    {
                                                        bValRetry = HttpHandler.HandleCertificateException(webex, string.Empty);
                                                    }
                                                }
                                                LOG.Warn(proxyError);
                                            }
                                            catch (Exception ex)
                                            {
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                proxyError = "Kinesis Put Record Failure without using Auth Proxy, Exception: " + ex.Message;
                                                if (ex.InnerException != null)
                                                {
                                                    WebException WE = ex.InnerException as System.Net.WebException;
                                                    if (WE != null)
                                                    {
                                                        HttpWebResponse webResponse = (HttpWebResponse)WE.Response;
                                                        if (WE.Response != null)
                                                        {
                                                            ProxyWithAuth = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                        }
                                                    }
                                                    proxyError = proxyError + ", Inner Exception: " + ex.InnerException.Message;
                                                }
                                                LOG.Warn(proxyError);
                                            }
                                        } while (bValRetry);

                                        #endregion
                                        LOG.Warn(String.Format("Use Auth Proxy: {0}", ProxyWithAuth));

                                        // Only a proxy flagged by the NTLM protocol check reaches
                                        // the authenticated attempts. Unlike the SDK path, there
                                        // is no separate 407 status check here.
                                        if (ProxyWithAuth)
                                        {
                                            //user authentication proxy starts here
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");
                                                try
                                                {
                                                    SafeTokenHandle safeTokenHandle;
                                                    uint dwSessionId = 0;
                                                    dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                    LOG.Warn(string.Format("GetSid() dwSessionId = {0}", dwSessionId));

                                                    var returnValue = WTSQueryUserToken(dwSessionId, out safeTokenHandle);
                                                    LOG.Warn("Logon User Token called.");

                                                    // A failed token query on the first pass is also
                                                    // written to the event log, under the same event
                                                    // code that the success branches use.
                                                    if (!returnValue)
                                                    {
                                                        int ret = Marshal.GetLastWin32Error();
                                                        string warnMessage = string.Format("User Auth Proxy: Unable to impersonation user, Logon User Token failed with error code : {0}", ret);
                                                        LOG.Warn(warnMessage);
                                                        if (retry == 1)
                                                        {
                                                            EventLogUtils.WriteEntryInEvents(warnMessage, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Error, "HPTADiag", "IXVEVO Analytics");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        using (safeTokenHandle)
                                                        {
                                                            LOG.Warn("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                            LOG.Warn(string.Format("Value of Windows NT token: {0}", safeTokenHandle));

                                                            // Check the identity.
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                //authorization sucessful, go, get data
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    cValRetry = 0;
                                                                    do
                                                                    {
                                                                        bValRetry = false;
                                                                        try
                                                                        {
                                                                            LOG.Info("Proxy used : " + proxy);
                                                                            using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: true))
                                                                            {
                                                                                LOG.Info(String.Format("Proxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                                                // The put runs while impersonating the console user.
                                                                                // The response is examined only after the
                                                                                // impersonation context and token are released
                                                                                // below.
                                                                                response = _kinesisHttpClient.PutRecord(putRequest, authToken, proxy, _props.AwsRegionEndpoint, true);
                                                                            }
                                                                        }
                                                                        catch (WebException webex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                                            proxyError = "Kinesis Put Record Failure using User Auth Proxy, WebException: " + webex.Message;
                                                                            if (webex.InnerException != null)
                                                                            {
                                                                                if (webex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                                                {
                                                                                    proxyError += (string.Format(", Device Current DateTime: {0}", DateTime.UtcNow));
                                                                                }
                                                                                proxyError = proxyError + ", Inner Exception: " + webex.InnerException.Message;
                                                                                if (++cValRetry < 2)
                                                                                {
                                                                                    bValRetry = HttpHandler.HandleCertificateException(webex, string.Empty);
                                                                                }
                                                                            }
                                                                            LOG.Warn(proxyError);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                                            proxyError = "Kinesis Put Record Failure using User Auth Proxy, Exception: " + ex.Message;
                                                                            if (ex.InnerException != null)
                                                                            {
                                                                                proxyError = proxyError + ", Inner Exception: " + ex.InnerException.Message;
                                                                            }
                                                                            LOG.Warn(proxyError);
                                                                        }
                                                                    } while (bValRetry);
                                                                }
                                                            }
                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);
                                                            // After the user attempt fails, control falls
                                                            // through to the machine-credential attempt for the
                                                            // same proxy, if that is enabled.
                                                            if (response != null)
                                                            {
                                                                /**
                                                                    * We can successfully connect to kinesis stream
                                                                    */
                                                                if (response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    var info = String.Format("Kinesis Put Record successful using User Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                    LOG.Warn(info ?? "");
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(info, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                    return true;
                                                                }

                                                                var logInfo = String.Format("Kinesis Put Record using User Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                LOG.Warn(logInfo);
                                                                if (retry == 1)
                                                                {
                                                                    EventLogUtils.WriteEntryInEvents(logInfo, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                    // Something went horribly wrong.
                                                }
                                            }
                                            //user authentication proxy ends here

                                            //Computer authentication proxy starts here
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                cValRetry = 0;
                                                do
                                                {
                                                    bValRetry = false;
                                                    try
                                                    {
                                                        LOG.Info("Proxy used : " + proxy);
                                                        using (SetDefaultWebProxy webProxyObj = new SetDefaultWebProxy(new WebProxy(proxy), useComputerAuthenticationForProxy: true))
                                                        {
                                                            LOG.Info(String.Format("Proxy used : {0}", webProxyObj.CurrentProxy.Address));
                                                            // Machine-credential put, run under the service's
                                                            // own identity, with its own certificate retry
                                                            // budget reset just above.
                                                            response = _kinesisHttpClient.PutRecord(putRequest, authToken, proxy, _props.AwsRegionEndpoint, true);
                                                            if (response != null)
                                                            {
                                                                /**
                                                                 * We can successfully connect to kinesis stream
                                                                 */
                                                                if (response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    var info = String.Format("Kinesis Put Record successful using Computer Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                    LOG.Warn(info ?? "");
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(info, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                    return true;
                                                                }

                                                                var logInfo = String.Format("Kinesis Put Record using Computer Auth Proxy, HttpResponse : {0}", response.HttpStatusCode);
                                                                LOG.Warn(logInfo);
                                                                if (retry == 1)
                                                                {
                                                                    EventLogUtils.WriteEntryInEvents(logInfo, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferSuccessViaFirstRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (WebException webex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                        proxyError = "Kinesis Put Record Failure using Computer Auth Proxy, WebException: " + webex.Message;
                                                        if (webex.InnerException != null)
                                                        {
                                                            if (webex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                            {
                                                                proxyError += (string.Format(", Device Current DateTime: {0}", DateTime.UtcNow));
                                                            }
                                                            proxyError = proxyError + ", Inner Exception: " + webex.InnerException.Message;
                                                            if (++cValRetry < 2)
                                                            {
                                                                bValRetry = HttpHandler.HandleCertificateException(webex, string.Empty);
                                                            }
                                                        }
                                                        LOG.Warn(proxyError);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoProxySucessful, proxyInfo, proxy);
                                                        proxyError = "Kinesis Put Record Failure using Computer Auth Proxy, Exception: " + ex.Message;
                                                        if (ex.InnerException != null)
                                                        {
                                                            proxyError = proxyError + ", Inner Exception: " + ex.InnerException.Message;
                                                        }
                                                        LOG.Warn(proxyError);
                                                    }
                                                } while (bValRetry);
                                            }
                                            //Computer authentication proxy ends here
                                        }
                                    }
                                }
                                // Every proxy string in this entry failed, so the next entry from
                                // TryNextAction is tried.
                                return false;
                            }))
                            { }
                            // This repeats the success test because the lambda's true result is
                            // visible here only through the captured response.
                            if (response != null && response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                            {
                                return response;
                            }
                        }
                        cValRetry = 0;
                        do
                        {
                            bValRetry = false;
                            try
                            {
                                LOG.Info("Trying default");
                                // The direct attempt passes an empty proxy string and false as the
                                // final argument. A full success returns at once and is recorded
                                // as GPO policy with value "Direct".
                                response = _kinesisHttpClient.PutRecord(putRequest, authToken, "", _props.AwsRegionEndpoint, false);
                                if (response != null && response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                {
                                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.GPO;
                                    _tacDevicePolicy.CurrentValue = "Direct";
                                    _proxyOutputDecision.HadDirectWorked = true;
                                    /**
                                     * We can successfully connect to kinesis stream
                                     */
                                    return response;
                                }
                            }
                            catch (WebException webEx)
                            {
                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.DirectSwitchFailed);
                                otherError = "Kinesis Put Record Failure No Proxy, Exception: " + webEx.Message;
                                if (webEx.InnerException != null)
                                {
                                    // On the direct path, the certificate handler is consulted
                                    // only for a TLS trust failure, and only once per pass.
                                    if (webEx.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                    {
                                        otherError += (string.Format(", Device Current DateTime: {0}", DateTime.UtcNow));
                                        if (++cValRetry < 2)
                                        {
                                            bValRetry = HttpHandler.HandleCertificateException(webEx, string.Empty);
                                        }
                                    }
                                    otherError = otherError + ", Inner Exception: " + webEx.InnerException.Message;
                                }
                                LOG.Warn(otherError);
                            }
                            catch (Exception ex)
                            {
                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.DirectSwitchFailed);
                                otherError = "Kinesis Put Record Failure No Proxy, Exception: " + ex.Message;
                                if (ex.InnerException != null)
                                {
                                    otherError = otherError + ", Inner Exception: " + ex.InnerException.Message;
                                }
                                LOG.Warn(otherError);
                            }
                        } while (bValRetry);
                    }
                }
                else
                {
                    SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.NoInternet);
                    LOG.Warn("No Internet Available");
                }
                /**
                 * We cannot connect to kinesis stream
                 */
                if (!string.IsNullOrEmpty(proxyError))
                {
                    EventLogUtils.WriteEntryInEvents(proxyError, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferFailureViaAllRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Error);
                    LOG.Error(proxyError);
                }

                if (!string.IsNullOrEmpty(otherError))
                {
                    EventLogUtils.WriteEntryInEvents(otherError, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferFailureViaAllRetry, AwsKinesisClient.ProviderName, System.Diagnostics.EventLogEntryType.Error);
                    LOG.Error(otherError);
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Exception while Put-Record-Request.\n" + ex);
            }
            finally
            {
                var storedCurrentValue = "NA";
                // Same rule as the SDK path: "NA" from GetPolicyValue keeps the existing non-blank
                // PolicyValue, and anything else replaces it.
                var proxylistCurrentValue = _tacDevicePolicy.GetPolicyValue(listOfProxies, "|", storedCurrentValue, "GPO");

                _tacDevicePolicy.PolicyValue = proxylistCurrentValue == storedCurrentValue ? (String.IsNullOrWhiteSpace(_tacDevicePolicy.PolicyValue) ? storedCurrentValue : _tacDevicePolicy.PolicyValue) : proxylistCurrentValue;
            }
            return response;
        }

        /// <summary>
        /// Creates the shared decision object on first use and this instance's policy record if it
        /// is missing. Action and ActionStatus are reset on every call, while the other fields
        /// carry over from the previous upload until a put method overwrites them.
        /// </summary>
        private void CreateTACDevicePolicyInstance()
        {
            if(_proxyOutputDecision == null)
            {
                _proxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();
            }

            if (_tacDevicePolicy == null)
            {
                _tacDevicePolicy = new TACDevicePolicy();
            }
            _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.Allowed;
            _tacDevicePolicy.ActionStatus = DevicePolicyEnums.ActionStatusEnum.NA;
        }

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error return this call's error code after a
        /// false result.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(UInt32 sessionId, out SafeTokenHandle Token);

        public override bool RenameFile(string sourcePath, string destPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gateway upload. It returns false without trying anything when Cognito upload is selected
        /// (the default when the key is missing) or when either gateway URL key is missing; on
        /// failure it marks the policy as nothing worked. Any exception is logged, and the method
        /// returns false.
        /// </summary>
        private bool APIGatewayPut(MemoryStream data, string destinationFileName, int retries)
        {
            try
            {
                var cognitoFlag = TaConfigurationFile.Instance.ReadBool("transfer.uploadUsingCognito");
                cognitoFlag = cognitoFlag ?? true;

                if (cognitoFlag.Value)
                {
                    return false;
                }

                var openKinesisURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisOpenURL");
                var securedKinesisURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisSecuredURL");

                // Only null, meaning the key is missing, stops the gateway path; empty strings
                // pass this check.
                if (openKinesisURL == null || securedKinesisURL == null)
                {
                    return false;
                }

                using (MemoryStream outStream = new MemoryStream())
                {

                    KinesisPutRecordResponse response = null;
                    // The compressed and uncompressed payload modes use different identities,
                    // which select different proxy-success store files in the put method.
                    string callerMRUIdentity = TouchpointAnalyticsClientConstants.CompressPayloadMRU;
                    if (CompressPayload)
                    {
                        CompressionHelper.Compress(data, outStream);
                    }
                    else
                    {
                        callerMRUIdentity = TouchpointAnalyticsClientConstants.DefaultPayloadMRU;
                        data.CopyTo(outStream);
                        data.Flush();
                    }
                    LOG.Info("Getting response from KinesisAPIGateway");
                    response = KinesisAPIGatewayPutRecord(callerMRUIdentity, outStream, retries);
                    // This uses the same three-part success test as the put method, so a 200
                    // without a sequence number and shard id still counts as a failed upload.
                    if (response != null && response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                    {
                        LOG.Warn(String.Format("KinesisAPIGatewayPutRecord Response: {0}", response.HttpStatusCode));
                        _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.Allowed;
                        return true;
                    }
                    else
                    {
                        string message = string.Format("Kinesis API Gateway upload failed for file[ {0} ]", destinationFileName);
                        // Failure is recorded as GPO policy with value "None" and flags
                        // HadNothingWorked on the shared decision object.
                        _proxyOutputDecision.HadNothingWorked = true;
                        _tacDevicePolicy.CurrentValue = "None";
                        _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.GPO;
                        if (response != null)
                        {
                            LOG.DebugFormat("Unsuccessful Headers ({0}), ID = {1}, Response = {2}",
                                response.HttpStatusCode, response.RequestId,
                                response.ResponseString);

                            message += string.Format(" with response code: {0}, Headers: {1}, Response String: {2}", response.HttpStatusCode, (response.RequestId != null ? response.RequestId : "null"), response.ResponseString);
                        }
                        LOG.Error(message);
                        EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.TransferFailAfterAllRetry, ProviderName, System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception exception)
            {
                LOG.Error("Exception while uploading using API Gateway Kinesis proxy: ", exception);
            }

            return false;
        }

        /// <summary>
        /// SDK upload with identity-pool credentials. It compresses or copies the payload, calls
        /// KinesisPutRecordRequest, and treats only HTTP 200 as success. There is no try/catch
        /// here, so exceptions reach InternalUploadFile's catch.
        /// </summary>
        private bool KinesisPut(MemoryStream data, string streamName, string destinationFileName, int retries)
        {
            using (MemoryStream outStream = new MemoryStream())
            {

                PutRecordResponse response = null;
                string callerMRUIdentity = TouchpointAnalyticsClientConstants.CompressPayloadMRU;
                if (CompressPayload)
                {
                    CompressionHelper.Compress(data, outStream);
                }
                else
                {
                    callerMRUIdentity = TouchpointAnalyticsClientConstants.DefaultPayloadMRU;
                    data.CopyTo(outStream);
                    data.Flush();
                }
                response = KinesisPutRecordRequest(streamName, callerMRUIdentity, outStream, retries);
                // Only the HTTP status is checked here; the sequence number and shard id are not
                // required on this path.
                if (response != null && response.HttpStatusCode == HttpStatusCode.OK)
                {
                    LOG.Warn(String.Format("KinesisPutRecordRequest Response: {0}", response.HttpStatusCode));
                    _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.Allowed;
                    return true;
                }
                else
                {
                    LOG.Warn(String.Format("Kinesis Response is NULL for file [{0}]", destinationFileName));
                    _proxyOutputDecision.HadNothingWorked = true;
                    _tacDevicePolicy.CurrentValue = "None";
                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.GPO;
                    if (response != null)
                    {
                        // Metadata pairs are folded into one string; for example, pairs a=1 and
                        // b=2 give ", a: 1, b: 2".
                        LOG.DebugFormat("Unsuccessful request ({0}), ID = {1}, Metadata: {2}",
                            response.HttpStatusCode, response.ResponseMetadata.RequestId,
                            response.ResponseMetadata.Metadata.Aggregate("", (s1, pair) => s1 + ", " + pair.Key + ": " + pair.Value));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports connectivity unconditionally; the real internet check is made at the start of
        /// each put method through NetworkUtils.HasInternetConnection.
        /// </summary>
        public override bool HasConnectivity()
        {
            return true;
        }
    }
}
