using System;
using System.Collections.Generic;
using System.Diagnostics;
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
using Amazon.Runtime;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseIPC.NamePipe;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using NetworkUtils = IXVEVO.TouchpointAnalyticsClient.Commons.Utils.NetworkUtils;
using TimeUtils = IXVEVO.TouchpointAnalyticsClient.Commons.Utils.TimeUtils;
using SystemManager = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper.SystemManager;
using SetDefaultWebProxy = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.SetDefaultWebProxy;
using InteractiveProcess = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.InteractiveProcess;
using AwsKinesisConfig = TouchpointAnalyticsClientAPI.Code.Cloud.Amazon.AwsKinesisConfig;
using CompressionHelper = TouchpointAnalyticsClientAPI.Code.Cloud.Utils.CompressionHelper;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    public partial class AwsKinesisClient : CloudClient
    {
        /// <summary>
        /// This is one logger shared by all instances of this client.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AwsKinesisClient));

        /// <summary>
        /// The AmazonKinesisClient for interacting with Kinesis.
        /// </summary>
        private AmazonKinesisClient _kinesisClient;

        private AwsKinesisHttpClient _kinesisHttpClient;
        private CognitoAWSCredentials _credentials;
        private readonly IAmazonProperties _props;

        /// <summary>
        /// Provider Name: Event source for Kinesis trace event logging.
        /// </summary>
        public static readonly string ProviderName = "APIGatewayKinesisProxy";
        /// <summary>
        /// This is static, so every AwsKinesisClient instance shares one decision object. The flags
        /// set by one instance (HadProxyWorked, HadDirectWorked, HadNothingWorked) are visible to
        /// all the others.
        /// </summary>
        private static ProxyOutputDecision _proxyOutputDecision = null;
        private TACDevicePolicy _tacDevicePolicy;

        /// <summary>
        /// SetLastError lets GetLastWin32Error report why a session token could not be obtained.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out SafeTokenHandle Token);

        /// <summary>
        /// This records a successful proxy on the policy and marks the shared decision as having
        /// had a proxy work. The ref parameter shadows the field of the same name, but callers
        /// always pass that field, so the field itself is updated.
        /// </summary>
        private static void SetTAIProxyResult(ref TACDevicePolicy _tacDevicePolicy, ProxyList ProxyInfo, string UsedProxy)
        {
            // Failures while filling the policy are logged and swallowed, so reporting never
            // interrupts an upload that has already succeeded.
            try
            {
                _tacDevicePolicy.Policy = ProxyInfo.ProxyMethod;
                // The current value is built from the proxy list, the proxy that worked, a "|"
                // separator and "NA" as the placeholder for missing values.
                _tacDevicePolicy.CurrentValue = _tacDevicePolicy.GetCurrentValue(ProxyInfo.ListOfProxy, UsedProxy, "|", "NA");
                _tacDevicePolicy.ActionStatus = DevicePolicyEnums.ActionStatusEnum.SuccessStatus;
                _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.SetPolicyAction;
                // This dereferences the static decision. CreateTACDevicePolicyInstance must
                // therefore have run first, otherwise the catch below only logs and the remaining
                // fields stay unset.
                _proxyOutputDecision.HadProxyWorked = true;
                // GetHashCode on an enum returns its underlying integer, so the error code stored
                // is the numeric value of Unknown. This clears any failure recorded by an earlier
                // attempt in the same upload.
                _tacDevicePolicy.PolicyErrorCode = (long)DevicePolicyEnums.PolicyErrorStatusEnum.Unknown.GetHashCode();
                _tacDevicePolicy.PolicyErrorMsg = DevicePolicyEnums.PolicyErrorStatusEnum.Unknown;
                _tacDevicePolicy.Method = ProxyInfo.GetDeviceProxyMethodValue();
            }
            catch(Exception ex)
            {
                LOG.Error("Error occured while setting TAI proxy result: " + ex.Message);
            }
        }

        /// <summary>
        /// This records a failure code on the policy. When a proxy and its list are both supplied,
        /// it also stores which proxy was tried. Every failed attempt overwrites the previous code,
        /// so the last failure wins.
        /// </summary>
        private static void SetTAIProxyErrorResult(ref TACDevicePolicy _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum _policyErrorCode, ProxyList ProxyInfo = null, string UsedProxy = "")
        {
            try
            {
                // When the direct path or the no-internet path calls this without a proxy,
                // PolicyValue from an earlier proxy attempt is left in place.
                if (ProxyInfo != null && !string.IsNullOrWhiteSpace(UsedProxy))
                {
                    _tacDevicePolicy.PolicyValue = _tacDevicePolicy.GetCurrentValue(ProxyInfo.ListOfProxy, UsedProxy, "|", "NA");
                }
                // The numeric code comes from the enum's underlying value, which GetHashCode
                // returns for enum types.
                _tacDevicePolicy.PolicyErrorCode = (long)_policyErrorCode.GetHashCode();
                _tacDevicePolicy.PolicyErrorMsg = _policyErrorCode;
            }
            catch (Exception ex)
            {
                LOG.Error("Error occured while setting TAI proxy error result: " + ex.Message);
            }
        }

        /// <summary>
        /// This uploads one record through the Kinesis SDK using Cognito pool credentials. Phase
        /// one obtains a Cognito identity through each known proxy. Phase two calls PutRecord
        /// through each proxy, then directly, up to the retry count. The return value is the last
        /// response seen, possibly a non-OK one, or null.
        /// </summary>
        private PutRecordResponse KinesisPutRecordRequest(string streamName, string callerMRUIdentity, MemoryStream data, int retries)
        {
            List<ProxyList> ListOfAllProxy = null;
            GetIdResponse getIDResponse = null;
            PutRecordResponse response = null;
            string usedProxy = string.Empty;

            try
            {
                var retry = 0;
                int cValretry = 0;
                bool bValretry = false;
                AmazonCognitoIdentityConfig cognitoConfig = new AmazonCognitoIdentityConfig
                {
                    Timeout = TimeSpan.FromMinutes(1),
                    RegionEndpoint = RegionEndpoint.GetBySystemName("us-east-1")
                };

                // The request, including its partition key, is built once. Every proxy, auth mode
                // and retry resends the same key and the same data stream.
                PutRecordRequest putRequest = new PutRecordRequest
                {
                    StreamName = streamName,
                    Data = data,
                    PartitionKey = GetPartitionKey()
                };
                // When there is no connection, no attempt is made at all. The policy records
                // PolicyNoInternetAccess and the method returns null.
                if (NetworkUtils.HasInternetConnection)
                {
                    // Phase one stops once any GetId response is stored, even one with a non-OK
                    // status. With retries ≤ 0 the loop body never runs.
                    while (getIDResponse == null && ++retry <= retries)
                    {
                        LOG.Info($"Retry : {retry}");
                        // The backoff runs before every attempt, including the first, so the first
                        // try already waits the delay computed for retry 1.
                        SystemManager.Instance.SleepIfNotRunning(HttpHandler.GetExponentialDuration(retry, HttpHandler.MinExponentialDelayMS, HttpHandler.MaxExponentialDelayMS));
                        
                        // The proxy list is looked up for the Cognito endpoint, not the Kinesis
                        // one. A null list becomes empty and leads to the break below.
                        ListOfAllProxy = Proxy.GetAllProxyURLList(cognitoConfig.DetermineServiceURL()) ?? new List<ProxyList>();
                        if (ListOfAllProxy != null && ListOfAllProxy.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("Cognito URL : " + cognitoConfig.DetermineServiceURL()); 
                            // Each caller identity gets its own MRU file. MRUAction tries the
                            // proxy group that worked most recently first and updates that file
                            // from the delegate's true or false result.
                            MRUXmlFileStore<ProxyList> proxyStore = new MRUXmlFileStore<ProxyList>(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, string.Format("Cognito" + callerMRUIdentity + ".xml")));
                            MRUAction<ProxyList> ActionPUTRetry = new MRUAction<ProxyList>(ListOfAllProxy, new ProxyObjectComparer(), proxyStore);
                            // The loop body is empty. Enumerating TryNextAction is what drives the
                            // attempts, and it stops at the first group whose delegate returns
                            // true.
                            foreach (var triedProxyList in ActionPUTRetry.TryNextAction(proxyInfo => {

                                foreach (var proxy in proxyInfo.ListOfProxy ?? new List<string>())
                                {
                                    if (!string.IsNullOrWhiteSpace(proxy))
                                    {
                                        // This flag decides whether the authenticated retries
                                        // below run for this proxy. It becomes true only when the
                                        // proxy's response shows a valid NTLM auth challenge.
                                        bool bUseInvalidCertificateCallback = false;
                                        LOG.Warn("Trying Without Auth Proxy...");
                                        try
                                        {
                                            usedProxy = proxy;
                                            LOG.Info("Cognito webProxy used : " + proxy);
                                            // The second argument is false, meaning no credentials
                                            // are applied to the proxy. The using block restores
                                            // the previous default proxy even when GetId throws.
                                            using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),false))
                                            {
                                                LOG.Info($"Cognito webProxy used : {setWebProxy.CurrentProxy.Address}");
                                                // A new Cognito client is built inside the scope so
                                                // that it picks up the default proxy set just above.
                                                AmazonCognitoIdentityClient amazonCognitoIdentityClient = new AmazonCognitoIdentityClient(_credentials, cognitoConfig);
                                                getIDResponse = amazonCognitoIdentityClient.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });

                                                if (getIDResponse != null)
                                                {
                                                    if (getIDResponse.HttpStatusCode == HttpStatusCode.OK)
                                                    {
                                                        LOG.Info("Cognito responded with Proxy " + proxy + ", break, now upload data");
                                                        SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                        // Returning true tells MRUAction that this group
                                                        // worked, so it is tried first next time, and it
                                                        // ends proxy enumeration.
                                                        return true;
                                                    }
                                                    else
                                                    {
                                                        LOG.Info("Cognito getID response, " + getIDResponse.IdentityId);
                                                    }
                                                }
                                            }
                                        }
                                        catch (WebException webException)
                                        {
                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);

                                            // The cast happens before the null check, which is
                                            // harmless because casting null gives null.
                                            HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                                            if (webException.Response != null)
                                            {
                                                bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                            }
                                            LOG.Warn("Cognito GetID web exception occured, Details: " + webException.Message);
                                        }
                                        catch (Exception ex)
                                        {
                                            //Due to large cloud implementation change, didn't reuse the same catch handler
                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                            string webExceptionMessage = "Cognito GetID exception, continue with different proxy + " + ex.Message;
                                            if (ex.InnerException != null)
                                            {
                                                WebException webException = ex.InnerException as WebException;
                                                if (webException != null)
                                                {
                                                    HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                                                    if (webException.Response != null)
                                                    {
                                                        bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                    }
                                                }
                                                webExceptionMessage += ", Inner Exception: " + ex.InnerException.Message;
                                            }
                                            LOG.Warn(webExceptionMessage);
                                        }

                                        // The authenticated attempts run only after an
                                        // unauthenticated failure has shown an auth challenge. A
                                        // proxy that merely fails to connect never triggers
                                        // impersonation.
                                        LOG.Warn($"Use Auth Proxy: {bUseInvalidCertificateCallback}");
                                        if (bUseInvalidCertificateCallback)
                                        {
                                            // User-auth and computer-auth are tried in this order.
                                            // When user impersonation gets a non-OK response, the
                                            // computer-auth attempt still runs for the same proxy.
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");
                                                try
                                                {
                                                    SafeTokenHandle safeTokenHandle;

                                                    uint dwSessionId = 0;
                                                    // This is the active console session. When nobody is
                                                    // logged on, WTSQueryUserToken fails and only the
                                                    // error code is logged.
                                                    dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                    LOG.Warn($"GetSid() dwSessionId = {dwSessionId}");

                                                    // WTSQueryUserToken succeeds only when called from a
                                                    // LocalSystem service. Elsewhere it returns false
                                                    // and the user-auth attempt is skipped.
                                                    bool returnValue = WTSQueryUserToken(dwSessionId, out safeTokenHandle);
                                                    LOG.Warn("Logon User Token called.");
                                                    if (false == returnValue)
                                                    {
                                                        // The error must be read immediately after the
                                                        // P/Invoke, because SetLastError = true and later
                                                        // Win32 calls would overwrite it.
                                                        int ret = Marshal.GetLastWin32Error();
                                                        LOG.Warn($"Logon User Token failed with error code : {ret}");
                                                    }
                                                    else
                                                    {

                                                        // This using disposes the session token on every
                                                        // path. The WindowsIdentity built from its raw
                                                        // handle is also disposed, within this scope.
                                                        using (safeTokenHandle)
                                                        {
                                                            LOG.Warn("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                            LOG.Warn($"Value of Windows NT token: {safeTokenHandle}");
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                // While impersonating, the proxy credentials sent by
                                                                // SetDefaultWebProxy(true) belong to the logged-on
                                                                // user. Disposing the context reverts to the service
                                                                // identity before the response is checked.
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                    try
                                                                    {
                                                                        usedProxy = proxy;
                                                                        LOG.Info("Cognito webProxy used : " + proxy);
                                                                        using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),true))
                                                                        {
                                                                            LOG.Info($"Cognito webProxy used : {setWebProxy.CurrentProxy.Address}");
                                                                            AmazonCognitoIdentityClient amazonCognitoIdentityClient = new AmazonCognitoIdentityClient(_credentials, cognitoConfig);
                                                                            getIDResponse = amazonCognitoIdentityClient.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        //Due to large cloud implementation change, didn't reuse the same catch handler
                                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                                        LOG.Warn("Cognito GetID exception, continue with different proxy + " + ex.Message);
                                                                    }
                                                                }
                                                            }

                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                            // The response is checked after impersonation ends,
                                                            // so SetTAIProxyResult and any logging run as the
                                                            // service identity.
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
                                                }
                                            }
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                try
                                                {
                                                    usedProxy = proxy;
                                                    LOG.Info("Cognito webProxy used : " + proxy); 
                                                    // The second argument is true without impersonation,
                                                    // so the proxy is given credentials of the account
                                                    // the service runs under.
                                                    using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),true))
                                                    {
                                                        LOG.Info($"Cognito webProxy used : {setWebProxy.CurrentProxy.Address}");
                                                        AmazonCognitoIdentityClient amazonCognitoIdentityClient = new AmazonCognitoIdentityClient(_credentials, cognitoConfig);
                                                        getIDResponse = amazonCognitoIdentityClient.GetId(new GetIdRequest { IdentityPoolId = _credentials.IdentityPoolId });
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
                                                    //Due to large cloud implementation change, didn't reuse the same catch handler
                                                    SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                    LOG.Warn("Cognito GetID exception, continue with different proxy + " + ex.Message);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Returning false makes MRUAction move to the next proxy group.
                                // After the last group, enumeration simply ends.
                                return false;
                            }))
                            {

                            }
                           // After a proxy pass the outer while re-checks getIDResponse. A failed
                           // pass therefore backs off and retries with a freshly read proxy list.
                           continue;
                    }
                        LOG.Info("No Proxy found for Cognito, break out from cognito loop");
                        // With no proxies for Cognito, phase one is abandoned at once and phase
                        // two goes on without an identity. The SDK credentials then resolve the
                        // identity themselves.
                        break;
                }

                    //if not found, use default for full retries
                    retry = 0;
                    if (response == null)
                    {
                        LOG.Info("response is null");
                    }

                    //Retry if Proxy is used, fails and retry again:
                    while (response == null && ++retry <= retries)
                    {
                        LOG.Info($"Retry : {retry}");
                        // From the second attempt on, the Cognito identity is refreshed
                        // synchronously. Expired or rejected credentials from the first attempt
                        // are not reused.
                        if (retry > 1)
                            _credentials.RefreshIdentityAsync().Wait();

                        // Unlike the Cognito phase, a null list is not replaced here, and this
                        // loop has no backoff delay between retries.
                        ListOfAllProxy = Proxy.GetAllProxyURLList(_kinesisClient.Config.DetermineServiceURL());
                        if (ListOfAllProxy != null && ListOfAllProxy.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("kinesis url : " + _kinesisClient.Config.DetermineServiceURL());
                            MRUXmlFileStore<ProxyList> proxyStore = new MRUXmlFileStore<ProxyList>(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, string.Format("Kinesis" + callerMRUIdentity + ".xml")));
                            MRUAction<ProxyList> ActionPUTRetry = new MRUAction<ProxyList>(ListOfAllProxy, new ProxyObjectComparer(), proxyStore);
                            foreach (var triedProxyList in ActionPUTRetry.TryNextAction(delegate (ProxyList proxyInfo)
                            {
                                //loop to try all proxies present
                                foreach (var proxy in proxyInfo.ListOfProxy ?? new List<string>())
                                {
                                    if (!string.IsNullOrWhiteSpace(proxy))
                                    {
                                        bool bUseInvalidCertificateCallback = false;
                                        LOG.Warn("Trying Without Auth Proxy...");
                                        // The certificate retry counter is per proxy and per auth
                                        // mode. The HandleCertificateException retry runs at most
                                        // once per mode, because the counter is tested before it
                                        // is incremented.
                                        cValretry = 0;
                                        //Upload to Kinesis when proxy credentials are not set.
                                        do
                                        {
                                            bValretry = false;
                                            try
                                            {
                                                LOG.Info("Proxy used : " + proxy);

                                                using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),false))
                                                {
                                                    LOG.Info($"Proxy used : {setWebProxy.CurrentProxy.Address}");
                                                    response = _kinesisClient.PutRecord(putRequest);
                                                    if (response != null)
                                                    {
                                                        if (response.HttpStatusCode == HttpStatusCode.OK)
                                                        {
                                                            SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                            return true;
                                                        }
                                                        LOG.Info($"Kinesis Put Record httpresponse : {response.HttpStatusCode}");
                                                    }
                                                }

                                            }
                                            catch (AmazonKinesisException ex)
                                            {
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointPutFailure, proxyInfo, proxy);
                                                string webExceptionMessage = "Amazon Kinesis Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .";
                                                // A 407 from Kinesis alone is enough to enable the
                                                // authenticated attempts. An inner WebException can
                                                // then replace that decision with its own NTLM
                                                // check, either way.
                                                if (ex.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
                                                {
                                                    bUseInvalidCertificateCallback = true;
                                                }
                                                if (ex.InnerException != null)
                                                {
                                                    WebException webException = ex.InnerException as WebException;
                                                    if (webException != null)
                                                    {
                                                        HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                                                        if (webException.Response != null)
                                                        {
                                                            bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                        }
                                                    }
                                                    webExceptionMessage += ", Inner Exception: " + ex.InnerException.Message;
                                                }
                                                LOG.Warn(webExceptionMessage);
                                            }
                                            catch (WebException ex)
                                            {
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointPutFailure, proxyInfo, proxy);
                                                if (cValretry++ < 1)
                                                {
                                                    // Only the first WebException may ask for a repeat.
                                                    // A true result reruns the do-loop once with the
                                                    // same proxy.
                                                    bValretry = HttpHandler.HandleCertificateException(ex, streamName);
                                                }
                                                HttpWebResponse webResponse = (HttpWebResponse)ex.Response;
                                                if (ex.Response != null)
                                                {
                                                    bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                }
                                                LOG.Warn("Web Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                            }
                                            catch (Exception ex)
                                            {
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                string webExceptionMessage = "General Exception Without Auth Proxy when trying to retrieve remote content. Details: " + ex.Message;
                                                if (ex.InnerException != null)
                                                {
                                                    WebException webException = ex.InnerException as WebException;
                                                    if (webException != null)
                                                    {
                                                        HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                                                        if (webException.Response != null)
                                                        {
                                                            bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                        }
                                                    }
                                                    webExceptionMessage += ", Inner Exception: " + ex.InnerException.Message;
                                                }
                                                LOG.Warn(webExceptionMessage);
                                            }
                                        } while (bValretry);

                                        LOG.Warn($"Use Auth Proxy: {bUseInvalidCertificateCallback}");
                                        if (bUseInvalidCertificateCallback)
                                        {
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");
                                                try
                                                {
                                                    uint dwSessionId = 0;
                                                    dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                    LOG.Warn($"GetSid() dwSessionId = {dwSessionId}");

                                                    bool returnValue = WTSQueryUserToken(dwSessionId, out SafeTokenHandle safeTokenHandle);
                                                    LOG.Warn("Logon User Token called.");

                                                    if (false == returnValue)
                                                    {
                                                        int ret = Marshal.GetLastWin32Error();
                                                        LOG.Warn($"Logon User Token failed with error code : {ret}");
                                                    }
                                                    else
                                                    {

                                                        using (safeTokenHandle)
                                                        {
                                                            LOG.Warn("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                            LOG.Warn($"Value of Windows NT token: {safeTokenHandle}");
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {
                                                                using (newId.Impersonate())
                                                                {
                                                                    LOG.Warn("After impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                                    // Resetting the counter gives the impersonated
                                                                    // attempt its own single certificate retry.
                                                                    cValretry = 0;
                                                                    do
                                                                    {
                                                                        bValretry = false;
                                                                        try
                                                                        {
                                                                            LOG.Info("Proxy used : " + proxy);

                                                                            using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),true))
                                                                            {
                                                                                LOG.Info($"Proxy used : {setWebProxy.CurrentProxy.Address}");
                                                                                // The response is assigned inside impersonation but
                                                                                // checked only after the context is disposed.
                                                                                response = _kinesisClient.PutRecord(putRequest);
                                                                            }
                                                                        }
                                                                        catch (AmazonKinesisException ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointPutFailure, proxyInfo, proxy);
                                                                            LOG.Warn("Amazon Kinesis Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                                        }
                                                                        catch (WebException ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointPutFailure, proxyInfo, proxy);
                                                                            if (cValretry++ < 1)
                                                                            {
                                                                                bValretry = HttpHandler.HandleCertificateException(ex, streamName);
                                                                            }
                                                                            LOG.Warn("Web Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                                            LOG.Warn("General Exception User Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + ".");
                                                                        }
                                                                    } while (bValretry);
                                                                }
                                                            }

                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                            if (response != null)
                                                            {
                                                                if (response.HttpStatusCode == HttpStatusCode.OK)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    return true;
                                                                }
                                                                LOG.Info($"Kinesis Put Record httpresponse : {response.HttpStatusCode}");
                                                            }

                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                }
                                            }
                                            if (Proxy.IsEnableComputerAuthProxy())
                                            {
                                                LOG.Warn("Computer Auth Proxy: Enabled");
                                                cValretry = 0;
                                                do
                                                {
                                                    bValretry = false;
                                                    try
                                                    {
                                                        LOG.Info("Proxy used : " + proxy);
                                                        using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),true))
                                                        {
                                                            LOG.Info($"Proxy used : {setWebProxy.CurrentProxy.Address}");
                                                            response = _kinesisClient.PutRecord(putRequest);
                                                            if (response != null)
                                                            {
                                                                if (response.HttpStatusCode == HttpStatusCode.OK)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    return true;
                                                                }
                                                                LOG.Info($"Kinesis Put Record httpresponse : {response.HttpStatusCode}");
                                                            }
                                                        }
                                                    }
                                                    catch (AmazonKinesisException ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointPutFailure, proxyInfo, proxy);
                                                        LOG.Warn("Amazon Kinesis Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                    }
                                                    catch (WebException ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointPutFailure, proxyInfo, proxy);
                                                        if (cValretry++ < 1)
                                                        {
                                                            bValretry = HttpHandler.HandleCertificateException(ex, streamName);
                                                        }
                                                        LOG.Warn("Web Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + " .");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                        LOG.Warn("General Exception Computer Auth Proxy when trying to retrieve remote content. Details: " + ex.Message + ".");
                                                    }
                                                } while (bValretry);
                                            }
                                        }
                                    }
                                }
                                return false;
                            }))
                            {
                            }
                            // Reaching this point means no delegate returned true. A 200 response
                            // stored by the computer-auth path would already have returned from
                            // the delegate, so this check mostly covers shared state.
                            if (response != null && response.HttpStatusCode == HttpStatusCode.OK)
                            {
                                return response;
                            }
                        }
                        // The direct attempt always follows a failed proxy pass in the same retry,
                        // so one retry may try every proxy and then the direct route.
                        cValretry = 0;
                        //Upload to Kinesis when no proxy fall back to default
                        do
                        {
                            bValretry = false;
                            try
                            {
                                LOG.Info("Trying default using cognito-poolId");
                                // This uses the default system proxy setting restored by the
                                // earlier scopes, so "direct" here means no proxy chosen by this
                                // code.
                                response = _kinesisClient.PutRecord(putRequest);
                                // A 200 is recorded as a direct success but does not return right
                                // away. The while condition sees the non-null response and ends
                                // the retries.
                                if (response != null && response.HttpStatusCode == HttpStatusCode.OK)
                                {
                                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.NoProxy;
                                    _tacDevicePolicy.CurrentValue = "Direct";
                                    _proxyOutputDecision.HadDirectWorked = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyZero);
                                if (cValretry++ < 1)
                                {
                                    // Only the first failure may trigger the certificate handler.
                                    // Whether the default path retries depends only on what that
                                    // handler returns.
                                    bValretry = HttpHandler.HandleCertificateException(ex, streamName);
                                }
                                LOG.Warn($"Kinesis Put Record Failure {ex}");
                            }
                        } while (bValretry);
                    }
                }
                else
                {
                    SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyNoInternetAccess);
                    LOG.Warn("No Internet Available");
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception ends all retries. The response stays at whatever the
                // last attempt set, possibly null.
                LOG.Warn("Exception while Put-Record-Request.\n" + ex);
            }
            finally
            {
                string notAvailable = "NA";
                // Proxies tagged "GPO" are passed in. The result goes into PolicyValue unless it
                // is the "NA" placeholder.
                string policyValue = _tacDevicePolicy.GetPolicyValue(ListOfAllProxy, "|", notAvailable, new string[] { "GPO" });
                // When the policy lookup yields only "NA", the proxy value already recorded by
                // SetTAIProxyErrorResult is kept. Only when that is also blank is "NA" stored.
                // Example: lookup gives "NA" and PolicyValue holds a proxy from the error handler,
                // so that proxy stays.
                _tacDevicePolicy.PolicyValue = policyValue == notAvailable ? (string.IsNullOrWhiteSpace(_tacDevicePolicy.PolicyValue) ? notAvailable : _tacDevicePolicy.PolicyValue) : policyValue;
            }
            return response;
        }

        /// <summary>
        /// The partition key is one random GUID, optionally preceded by "prefix_" for each mapped
        /// entitlement. Example: entitlements A and B mapping to p1 and p2 give
        /// "p1_p2_&lt;guid&gt;". Any failure falls back to a bare GUID, so a key is always
        /// returned.
        /// </summary>
        private string GetPartitionKey()
        {
            try
            {
                bool? bAddEntitlementInPartitionKey = TaConfigurationFile.Instance.ReadBool("transfer.addEntitlementInPartitionKey");
                string partitionKeyPrefix = string.Empty;
                // A null setting counts as false, so prefixes are added only when the option is
                // explicitly true.
                if (bAddEntitlementInPartitionKey != null && bAddEntitlementInPartitionKey == true)
                {
                    IEnumerable<string> entitlements = new JwtTokenInformationHelper().GetEntitlements();
                    List<EntitlementPrefixMap> entitlementPrefixMap = TaConfigurationFile.Instance.ReadList<EntitlementPrefixMap>("transfer.entitlementPrefixMap");
                    if (entitlementPrefixMap != null)
                    {
                        foreach (string entitlement in entitlements)
                        {
                            // The entitlement match ignores case. Unmapped entitlements are logged
                            // and skipped, and when there are duplicate map entries the first one
                            // wins.
                            var obj = entitlementPrefixMap.FirstOrDefault(x => x.Entitlement.ToLower() == entitlement.ToLower());
                            if (obj == null)
                            {
                                LOG.Error("No entitlement prefix found in config for entitlement " + entitlement);
                                continue;
                            }
                            partitionKeyPrefix += obj.Prefix;
                            partitionKeyPrefix += "_";
                        }
                    }
                    else
                    {
                        LOG.Error($"Error while reading entitlement prefix map. Skipped adding prefixes to partition key.");
                    }
                }
                else
                {
                    LOG.Info($"Skipped adding prefixes to partition key.");
                }
                // The GUID makes each record's key unique, so records spread across shards rather
                // than grouping by device.
                partitionKeyPrefix += Guid.NewGuid().ToString();
                return partitionKeyPrefix;
            }
            catch (Exception ex)
            {
                LOG.Error("Error when creating partitionKey. Returing default value.");
            }
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// This uploads one record through the API gateway over HTTP. The proxy groups are tried
        /// first, then the direct route, on every retry. It returns the last response, which may be
        /// non-OK or null. Unlike the SDK path, success also requires SequenceNumber and ShardId.
        /// </summary>
        private KinesisPutRecordResponse KinesisAPIGatewayPutRecord(string callerMRUIdentity, MemoryStream data, int retries)
        {
            List<ProxyList> ListOfAllProxy = null;
            KinesisPutRecordResponse response = null;
            var retry = 0;
            var proxyError = string.Empty;
            var directError = string.Empty;
            // The token is read once up front only to pick the gateway URL. Inside the loop it is
            // re-read each retry only when the first read gave one.
            var authToken = IDMTokenHelper.Get.GetAuthToken();

            // Without a token the open URL is used whether or not the device is enrolled. Only the
            // event code logged differs.
            if (string.IsNullOrEmpty(authToken))
            {
                if (DaasHelper.DeviceIsEnrolled)
                {
                    var errorMessageUseOpenApiGatewayUrl = "Device is enrolled to Daas but auth token not received. Uploading using open API gateway url";
                    LOG.Warn(errorMessageUseOpenApiGatewayUrl);
                    EventLogUtils.WriteEntryInEvents(errorMessageUseOpenApiGatewayUrl, EventLogEntryType.Information, WindowsEventCodes.DaasIsEnrolledButAuthTokenNotReceived, ProviderName, EventLogEntryType.Error);
                }
                else
                {
                    var customEvetnLogMessage = "Uploading using open API gateway url.";
                    LOG.Debug(customEvetnLogMessage);
                    EventLogUtils.WriteEntryInEvents(customEvetnLogMessage, EventLogEntryType.Information, WindowsEventCodes.ClientIsNotDaasEnrolledAndAuthTokenIsNotAvailable, ProviderName, EventLogEntryType.Error);
                }
                LOG.Info("Uploading to kinesis without auth token");
                _kinesisHttpClient.ServiceURL = TaConfigurationFile.Instance.ReadString("transfer.kinesisOpenURL");
            }
            else
            {
                EventLogUtils.WriteEntryInEvents("Received auth token. Uploading using secured url", EventLogEntryType.Information, WindowsEventCodes.DaasIsEnrolledAndWeHaveReceivedTheAuthTokenFromTAI, ProviderName, EventLogEntryType.Error);
                LOG.Info("Uploading to kinesis using auth token");
                // A SigV4-style token needs the IAM-secured endpoint. Other tokens go to the plain
                // secured endpoint.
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
                int cValRetry = 0;
                bool bValRetry = false;
                KinesisPutRecordRequest putRequest = new KinesisPutRecordRequest()
                {
                    Data = Convert.ToBase64String(data.ToArray()),
                    PartitionKey = GetPartitionKey()
                };
                if (NetworkUtils.HasInternetConnection)
                {
                    // Unlike the SDK path, this loop does not stop on a stored response. It ends
                    // only by a return or when retries run out.
                    while (++retry <= retries)
                    {
                        LOG.Info($"Retry : {retry}");
                        SystemManager.Instance.SleepIfNotRunning(HttpHandler.GetExponentialDuration(retry, HttpHandler.MinExponentialDelayMS, HttpHandler.MaxExponentialDelayMS));

                        if (!string.IsNullOrEmpty(authToken))
                        {
                            // The token is refreshed per retry so that an expiry during the
                            // backoff does not fail every later attempt.
                            authToken = IDMTokenHelper.Get.GetAuthToken();
                        }

                        // The proxy list is derived from whichever gateway URL was picked above.
                        ListOfAllProxy = Proxy.GetAllProxyURLList(_kinesisHttpClient.ServiceURL);
                        if (ListOfAllProxy != null && ListOfAllProxy.Count > 0)
                        {
                            _proxyOutputDecision.IsCurrentProxyPresent = true;
                            LOG.Info("kinesis url : " + _kinesisHttpClient.ServiceURL);
                            MRUXmlFileStore<ProxyList> proxyStore = new MRUXmlFileStore<ProxyList>(Path.Combine(TouchpointAnalyticsClientConstants.MRUFolderPath, "Kinesis" + callerMRUIdentity + ".xml"));
                            MRUAction<ProxyList> ActionPUTRetry = new MRUAction<ProxyList>(ListOfAllProxy, new ProxyObjectComparer(), proxyStore);
                            foreach (var triedProxyList in ActionPUTRetry.TryNextAction(proxyInfo =>
                            {
                                //loop to try all proxies present
                                foreach (var proxy in proxyInfo.ListOfProxy ?? new List<string>())
                                {
                                    if (!string.IsNullOrWhiteSpace(proxy))
                                    {
                                        bool bUseInvalidCertificateCallback = false;
                                        LOG.Warn("Trying Without Auth Proxy...");
                                        cValRetry = 0;

                                        //Upload to Kinesis when proxy credentials are not set.
                                        do
                                        {
                                            bValRetry = false;
                                            try
                                            {
                                                LOG.Info("Proxy used : " + proxy);

                                                using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),false))
                                                {
                                                    LOG.Info($"Proxy used : {setWebProxy.CurrentProxy.Address}");
                                                    // The proxy is passed both as the process default
                                                    // and explicitly. The certificate callback stays off
                                                    // until an auth-proxy attempt.
                                                    response = _kinesisHttpClient.PutRecord(putRequest, authToken: authToken, proxyUrl: proxy, region: _props.AwsRegionEndpoint, useCertificateCallback: false);
                                                    if (response != null)
                                                    {
                                                        // A 200 without SequenceNumber or ShardId counts as
                                                        // failure, because the gateway can answer 200
                                                        // without the record being stored.
                                                        if (response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                                        {
                                                            SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                            var successEvenLogMessage = $"Kinesis Put Record successful without using Auth Proxy, HttpResponse : {response.HttpStatusCode}";
                                                            LOG.Warn(successEvenLogMessage);
                                                            // The event is written only on the first retry, even
                                                            // though its code names a later success.
                                                            if (retry == 1)
                                                            {
                                                                EventLogUtils.WriteEntryInEvents(successEvenLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                            }
                                                            return true;
                                                        }
                                                        else
                                                        {
                                                            var failureEventLogMessage = $"Kinesis Put Record without using Auth Proxy, HttpResponse : {response.HttpStatusCode}";
                                                            LOG.Warn($"{failureEventLogMessage}");
                                                            if (retry == 1)
                                                            {
                                                                EventLogUtils.WriteEntryInEvents(failureEventLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (WebException ex)
                                            {
                                                HttpWebResponse webResponse = (HttpWebResponse)ex.Response;
                                                if (ex.Response != null)
                                                {
                                                    bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                }
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                proxyError = "Kinesis Put Record Failure without using Auth Proxy, WebException: " + ex.Message;

                                                if (ex.InnerException != null)
                                                {
                                                    // On a TLS trust failure the UTC clock is added to
                                                    // the message, since a wrong device time is a common
                                                    // cause of certificate validation errors.
                                                    if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                    {
                                                        proxyError += $", Device Current DateTime: {DateTime.UtcNow}";
                                                    }
                                                    proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                    // Only a WebException with an inner exception can
                                                    // ask for the single certificate retry here.
                                                    if (cValRetry++ < 1)
                                                    {
                                                        bValRetry = HttpHandler.HandleCertificateException(ex, string.Empty);
                                                    }
                                                }
                                                LOG.Warn(proxyError);
                                            }
                                            catch (Exception ex)
                                            {
                                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                proxyError = "Kinesis Put Record Failure without using Auth Proxy, Exception: " + ex.Message;
                                                if (ex.InnerException != null)
                                                {
                                                    WebException webException = ex.InnerException as WebException;
                                                    if (webException != null)
                                                    {
                                                        HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                                                        if (webException.Response != null)
                                                        {
                                                            bUseInvalidCertificateCallback = Proxy.CheckValidNTMLAuthProxyProtocol(webResponse);
                                                        }
                                                    }
                                                    proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                }
                                                LOG.Warn(proxyError);
                                            }
                                        } while (bValRetry);

                                        LOG.Warn($"Use Auth Proxy: {bUseInvalidCertificateCallback}");
                                        if (bUseInvalidCertificateCallback)
                                        {
                                            if (Proxy.IsEnableUserAuthProxy())
                                            {
                                                LOG.Warn("User Auth Proxy: Enabled");
                                                try
                                                {
                                                    uint dwSessionId = 0;
                                                    dwSessionId = InteractiveProcess.GetActiveSessionId();
                                                    LOG.Warn($"GetSid() dwSessionId = {dwSessionId}");

                                                    bool returnValue = WTSQueryUserToken(dwSessionId, out SafeTokenHandle safeTokenHandle);
                                                    LOG.Warn("Logon User Token called.");
                                                    if (false == returnValue)
                                                    {
                                                        int ret = Marshal.GetLastWin32Error();
                                                        var userAuthProxyEventLogMessage = $"User Auth Proxy: Unable to impersonation user, Logon User Token failed with error code : {ret}";
                                                        LOG.Warn(userAuthProxyEventLogMessage);
                                                        if (retry == 1)
                                                        {
                                                            EventLogUtils.WriteEntryInEvents(userAuthProxyEventLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Error, "HPTADiag", "IXVEVO Analytics");
                                                        }
                                                    }

                                                    else
                                                    {
                                                        using (safeTokenHandle)
                                                        {
                                                            LOG.Warn("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                            LOG.Warn($"Value of Windows NT token: {safeTokenHandle}");
                                                            LOG.Warn("Before impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                            using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                            {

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

                                                                            using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),true))
                                                                            {
                                                                                LOG.Info($"Proxy used : {setWebProxy.CurrentProxy.Address}");
                                                                                response = _kinesisHttpClient.PutRecord(putRequest, authToken: authToken, proxyUrl: proxy, region: _props.AwsRegionEndpoint, useCertificateCallback: true);
                                                                            }
                                                                        }
                                                                        catch (WebException ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                                            proxyError = "Kinesis Put Record Failure using User Auth Proxy, WebException: " + ex.Message;

                                                                            if (ex.InnerException != null)
                                                                            {
                                                                                if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                                                {
                                                                                    proxyError += $", Device Current DateTime: {DateTime.UtcNow}";
                                                                                }
                                                                                proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                                                if (cValRetry++ < 1)
                                                                                {
                                                                                    bValRetry = HttpHandler.HandleCertificateException(ex, string.Empty);
                                                                                }
                                                                            }
                                                                            LOG.Warn(proxyError);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                                            proxyError = "Kinesis Put Record Failure using User Auth Proxy, Exception: " + ex.Message;
                                                                            if (ex.InnerException != null)
                                                                            {
                                                                                proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                                            }
                                                                            LOG.Warn(proxyError);
                                                                        }
                                                                    } while (bValRetry);
                                                                }
                                                            }

                                                            LOG.Warn("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                            if (response != null)
                                                            {
                                                                if (response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    var successEvenLogMessage = $"Kinesis Put Record successful using User Auth Proxy, HttpResponse : {response.HttpStatusCode}";
                                                                    LOG.Warn(successEvenLogMessage);
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(successEvenLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                    return true;
                                                                }
                                                                else
                                                                {
                                                                    var failureEventLogMessage = $"Kinesis Put Record using User Auth Proxy, HttpResponse : {response.HttpStatusCode}";
                                                                    LOG.Warn($"{failureEventLogMessage}");
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(failureEventLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LOG.Warn("General Exception when trying to impersonate user. Details: " + ex.Message);
                                                }
                                            }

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

                                                        using (SetDefaultWebProxy setWebProxy = new SetDefaultWebProxy(new WebProxy(proxy),true))
                                                        {
                                                            LOG.Info($"Proxy used : {setWebProxy.CurrentProxy.Address}");
                                                            response = _kinesisHttpClient.PutRecord(putRequest, authToken: authToken, proxyUrl: proxy, region: _props.AwsRegionEndpoint, useCertificateCallback: true);
                                                            if (response != null)
                                                            {
                                                                if (response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                                                {
                                                                    SetTAIProxyResult(ref _tacDevicePolicy, proxyInfo, proxy);
                                                                    var successEvenLogMessage = $"Kinesis Put Record successful using Computer Auth Proxy, HttpResponse : {response.HttpStatusCode}";
                                                                    LOG.Warn(successEvenLogMessage);
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(successEvenLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                    return true;
                                                                }
                                                                else
                                                                {
                                                                    var failureEventLogMessage = $"Kinesis Put Record using Computer Auth Proxy, HttpResponse : {response.HttpStatusCode}";
                                                                    LOG.Warn($"{failureEventLogMessage}");
                                                                    if (retry == 1)
                                                                    {
                                                                        EventLogUtils.WriteEntryInEvents(failureEventLogMessage, EventLogEntryType.Information, WindowsEventCodes.SuccessOnRetryAfterFailingOnFirstAttempt, ProviderName, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
                                                                    }
                                                                }
                                                            }

                                                        }

                                                    }
                                                    catch (WebException ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                        proxyError = "Kinesis Put Record Failure using Computer Auth Proxy, WebException: " + ex.Message;

                                                        if (ex.InnerException != null)
                                                        {
                                                            if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                                            {
                                                                proxyError += $", Device Current DateTime: {DateTime.UtcNow}";
                                                            }
                                                            proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                            if (cValRetry++ < 1)
                                                            {
                                                                bValRetry = HttpHandler.HandleCertificateException(ex, string.Empty);
                                                            }
                                                        }
                                                        LOG.Warn(proxyError);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyKeyPointSetFailure, proxyInfo, proxy);
                                                        proxyError = "Kinesis Put Record Failure using Computer Auth Proxy, Exception: " + ex.Message;
                                                        if (ex.InnerException != null)
                                                        {
                                                            proxyError += ", Inner Exception: " + ex.InnerException.Message;
                                                        }
                                                        LOG.Warn(proxyError);
                                                    }
                                                } while (bValRetry);
                                            }
                                        }
                                    }
                                }
                                // Returning false moves to the next proxy group. After all groups
                                // are tried, the method checks whether a valid response was left.
                                return false;
                            }))
                            {
                            }

                            // The same success criteria as the delegate apply. Anything less falls
                            // through to the direct attempt in this retry.
                            if (response != null && response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                            {
                                return response;
                            }
                        }

                        //Upload to Kinesis when no proxy fall back to default
                        cValRetry = 0;
                        do
                        {
                            bValRetry = false;
                            try
                            {
                                LOG.Info("Trying default");
                                // An empty proxyUrl tells the HTTP client to use no explicit
                                // proxy.
                                response = _kinesisHttpClient.PutRecord(putRequest, authToken: authToken, proxyUrl: "", region: _props.AwsRegionEndpoint, useCertificateCallback: false);
                                if (response != null && response.HttpStatusCode == HttpStatusCode.OK && response.SequenceNumber != null && response.ShardId != null)
                                {
                                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.NoProxy;
                                    _tacDevicePolicy.CurrentValue = "Direct";
                                    _proxyOutputDecision.HadDirectWorked = true;
                                    return response;
                                }
                            }
                            catch (WebException ex)
                            {
                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyZero);
                                directError = "Kinesis Put Record Failure No Proxy, Exception: " + ex.Message;

                                if (ex.InnerException != null)
                                {
                                    if (ex.InnerException.Message.Contains("Could not establish trust relationship for the SSL/TLS secure channel"))
                                    {
                                        directError += $", Device Current DateTime: {DateTime.UtcNow}";
                                        // On the direct route, only a TLS trust failure may
                                        // trigger the single certificate retry.
                                        if (cValRetry++ < 1)
                                        {
                                            bValRetry = HttpHandler.HandleCertificateException(ex, string.Empty);
                                        }
                                    }
                                    directError += ", Inner Exception: " + ex.InnerException.Message;
                                }
                                LOG.Warn(directError);
                            }
                            catch (Exception ex)
                            {
                                SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyZero);
                                directError = "Kinesis Put Record Failure No Proxy, Exception: " + ex.Message;
                                if (ex.InnerException != null)
                                {
                                    directError += ", Inner Exception: " + ex.InnerException.Message;
                                }
                                LOG.Warn(directError);
                            }
                        } while (bValRetry);
                    }
                    // Only the last proxy and direct errors are written to the event log, once
                    // after all retries, not per attempt.
                    if (!string.IsNullOrEmpty(proxyError))
                    {
                        EventLogUtils.WriteEntryInEvents(proxyError, EventLogEntryType.Information, WindowsEventCodes.SkippingPutRecordForAllTheProxyUrlsBecauseSameExceptionWillRepeat, ProviderName, EventLogEntryType.Error);
                        LOG.Error(proxyError);
                    }
                    if (!string.IsNullOrEmpty(directError))
                    {
                        EventLogUtils.WriteEntryInEvents(directError, EventLogEntryType.Information, WindowsEventCodes.SkippingPutRecordForAllTheProxyUrlsBecauseSameExceptionWillRepeat, ProviderName, EventLogEntryType.Error);
                        LOG.Error(directError);
                    }
                }
                else
                {
                    SetTAIProxyErrorResult(ref _tacDevicePolicy, DevicePolicyEnums.PolicyErrorStatusEnum.PolicyNoInternetAccess);
                    LOG.Warn("No Internet Available");
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Exception while Put-Record-Request.\n" + ex);
            }
            finally
            {
                string notAvailable = "NA";
                string policyValue = _tacDevicePolicy.GetPolicyValue(ListOfAllProxy, "|", notAvailable, new string[] { "GPO" });
                // When the lookup gives only "NA", the proxy recorded by the error handler is
                // kept. "NA" is stored only when nothing else was recorded.
                _tacDevicePolicy.PolicyValue = policyValue == notAvailable ? (string.IsNullOrWhiteSpace(_tacDevicePolicy.PolicyValue) ? notAvailable : _tacDevicePolicy.PolicyValue) : policyValue;
            }
            return response;
        }

        private void CreateTACDevicePolicyInstance()
        {
            // The shared decision is created only once per process, but the per-instance policy
            // object is created only when this instance has none yet.
            if (_proxyOutputDecision == null)
            {
                _proxyOutputDecision = ProxyOutputDecision.GetProxyOpDecisionInstance();
            }
            if (_tacDevicePolicy == null)
            {
                _tacDevicePolicy = new TACDevicePolicy();
            }
            // Only Action and ActionStatus are reset here. Policy, CurrentValue, PolicyValue and
            // the error fields keep their values from the previous upload until a later step
            // overwrites them.
            _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.SetPolicyAction;
            _tacDevicePolicy.ActionStatus = DevicePolicyEnums.ActionStatusEnum.Unknown;
        }

        #region Client Methods
        /// <summary>
        /// Initializes a new instance of the AwsKinesisClient.
        /// </summary>
        public AwsKinesisClient(IAmazonProperties props)
        {
            _props = props;
            // The Cognito identity pool is always resolved in us-east-1, independent of the
            // Kinesis region configured in props.
            _credentials = new CognitoAWSCredentials(props.AwsCognitoIdentityPool, RegionEndpoint.USEast1);
            // The NTP clock offset is applied globally to the AWS SDK before any client is built.
            // Signed requests use this correction, so a skewed device clock does not cause
            // signature-time rejections.
            AWSConfigs.ManualClockCorrection = TimeUtils.GetNTPTimeDiff();

            // The Kinesis data client uses the configured region while its credentials come from
            // the us-east-1 Cognito pool. The two regions can therefore differ.
            _kinesisClient = new AmazonKinesisClient(_credentials, new AwsKinesisConfig(RegionEndpoint.GetBySystemName(props.AwsRegionEndpoint)));
            _kinesisHttpClient = new AwsKinesisHttpClient();
            // Each gateway PutRecord may block up to five minutes. Across retries, proxies and
            // auth modes, one upload can take many multiples of that.
            _kinesisHttpClient.Timeout = TimeSpan.FromMinutes(5);
            // The constructor prepares the policy state once. InternalUploadFile calls this again
            // for every file, which only resets the action fields.
            CreateTACDevicePolicyInstance();
        }

        /// <summary>
        /// Lists the stream names that are available to be written to.
        /// </summary>
        /// <returns>
        /// A string vector containing the container names.
        /// </returns>
        public override List<string> ListContainers()
        {
            // Listing, deleting and renaming are not supported by a stream upload client and throw
            // when called.
            throw new NotImplementedException(); //not in device
        }

        /// <summary>
        /// Lists the files that exist at the current location.
        /// </summary>
        /// <returns>A string vector containing the entry names.</returns>
        public override List<string> ListFiles(string container)
        {
            throw new NotImplementedException(); //not in device
        }

        /// <summary>
        /// Deletes a file that is currently in the current directory.
        /// </summary>
        /// <param name="fileName">The name of the file to delete.</param>
        /// <param name="wasOngoing">Whether the file was an ongoing write.</param>
        /// <returns>True if the file was delete successfully.</returns>
        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            throw new NotImplementedException(); //not in device
        }

        public override bool RenameFile(string sourcePath, string destPath)
        {
            throw new NotImplementedException(); //not in device
        }

        /// <summary>
        /// Indicates whether a file already exists. Always false for Kinesis.
        /// </summary>
        /// <param name="fileName">The name of the file to check for.</param>
        /// <returns>False.</returns>
        public override bool FileExists(string container, string fileName)
        {
            // Records never persist as files, so nothing is treated as a duplicate and every
            // upload proceeds.
            return false;
        }

        private bool APIGatewayPut(MemoryStream data, string destinationFileName, int retries)
        {
            try
            {
                // A missing setting counts as true, so by default this method returns false at
                // once and the caller decides whether to fall back to the Cognito path.
                var useCognito = TaConfigurationFile.Instance.ReadBool("transfer.uploadUsingCognito") ?? true;

                if (useCognito)
                {
                    return false;
                }

                var openGatewayUrl = TaConfigurationFile.Instance.ReadString("transfer.kinesisOpenURL");
                var securedUrl = TaConfigurationFile.Instance.ReadString("transfer.kinesisSecuredURL");
                // Only a null value stops the upload here. An empty string passes this check and
                // is used as the service URL further on.
                if (openGatewayUrl == null || securedUrl == null)
                {
                    return false;
                }
                using (MemoryStream compressedBuffer = new MemoryStream())
                {
                    KinesisPutRecordResponse _response = null;
                    var streamName = TouchpointAnalyticsClientConstants.CompressPayloadMRU;
                    if (CompressPayload)
                    {
                        CompressionHelper.Compress(data, compressedBuffer);
                    }
                    else
                    {
                        streamName = TouchpointAnalyticsClientConstants.DefaultPayloadMRU;
                        data.CopyTo(compressedBuffer);
                        data.Flush();
                    }
                    LOG.Info("Getting response from KinesisAPIGateway");
                    // The compressed or default payload constant is passed in the caller-identity
                    // slot. It only picks which MRU proxy file ("Kinesis" + identity + ".xml")
                    // remembers the last working proxy, so compressed and uncompressed uploads
                    // keep separate histories.
                    _response = KinesisAPIGatewayPutRecord(streamName, compressedBuffer, retries);
                    if (_response != null && _response.HttpStatusCode == HttpStatusCode.OK && _response.SequenceNumber != null && _response.ShardId != null)
                    {
                        LOG.Warn($"KinesisAPIGatewayPutRecord Response: {_response.HttpStatusCode}");
                        _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.SetPolicyAction;
                        return true;
                    }

                    string strResponseError = $"Kinesis API Gateway upload failed for file[ {destinationFileName} ]";
                    // Any gateway failure marks the shared decision as nothing worked, even though
                    // the Cognito fallback may still succeed for the same file.
                    _proxyOutputDecision.HadNothingWorked = true;
                    _tacDevicePolicy.CurrentValue = "None";
                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.NoProxy;
                    if (_response != null)
                    {
                        LOG.DebugFormat("Unsuccessful Headers ({0}), ID = {1}, Response = {2}", _response.HttpStatusCode, _response.RequestId, _response.ResponseString);
                        strResponseError += string.Format(" with response code: {0}, Headers: {1}, Response String: {2}", _response.HttpStatusCode, (_response.RequestId != null) ? _response.RequestId : "null", _response.ResponseString);
                    }
                    LOG.Error(strResponseError);
                    EventLogUtils.WriteEntryInEvents(strResponseError, EventLogEntryType.Information, WindowsEventCodes.PolicyZeroNetworkFailure, ProviderName, EventLogEntryType.Error);
                }
            }
            catch (Exception e)
            {
                LOG.Error("Exception while uploading using API Gateway Kinesis proxy: ", e);
            }
            return false;
        }

        private bool KinesisPut(MemoryStream data, string streamName, string destinationFileName, int retries)
        {
            using (MemoryStream compressedBuffer = new MemoryStream())
            {
                PutRecordResponse _response = null;

                if (CompressPayload == true)
                {
                    CompressionHelper.Compress(data, compressedBuffer);
                }
                else
                {
                    data.CopyTo(compressedBuffer);
                    data.Flush();
                }

                // The compressed-payload constant is passed as the MRU identity even when
                // compression is off. Both variants of the Cognito path therefore share one
                // "Cognito…xml" and one "Kinesis…xml" history file.
                _response = this.KinesisPutRecordRequest(streamName, TouchpointAnalyticsClientConstants.CompressPayloadMRU, compressedBuffer, retries);
                if (_response != null && _response.HttpStatusCode == HttpStatusCode.OK)
                {
                    LOG.Warn($"KinesisPutRecordRequest Response: {_response.HttpStatusCode}");
                    _tacDevicePolicy.Action = DevicePolicyEnums.ActionEnum.SetPolicyAction;
                    return true;
                }
                else
                {
                    LOG.Warn($"Kinesis Response is NULL for file [{destinationFileName}]");
                    // As on the gateway path, failure sets the shared HadNothingWorked flag, and
                    // nothing here clears it later.
                    _proxyOutputDecision.HadNothingWorked = true;
                    _tacDevicePolicy.CurrentValue = "None";
                    _tacDevicePolicy.Policy = DevicePolicyEnums.PolicyEnum.NoProxy;

                    if (_response != null)
                    {
                        // Metadata entries are joined as ", key: value" pairs for a single debug
                        // line.
                        LOG.DebugFormat("Unsuccessful request ({0}), ID = {1}, Metadata: {2}", _response.HttpStatusCode, _response.ResponseMetadata.RequestId, _response.ResponseMetadata.Metadata.Aggregate("", (s1, pair) => s1 += (", " + pair.Key + ": " + pair.Value)));
                    }
                    return false;
                }
            }
        }
        protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload,
            int retries)
        {
            // The policy object and the shared proxy decision are created or reset before each
            // upload. This way Action and ActionStatus from an earlier file do not leak into this
            // file's report.
            CreateTACDevicePolicyInstance();
            using (var buffer = new MemoryStream())
            {
                using (var readStream = fileToUpload.OpenRead())
                using (var reader = new StreamReader(readStream))
                using (var writer = new StreamWriter(buffer))
                {
                    try
                    {
                        string readString = reader.ReadToEnd();
                        // The file on disk holds ciphertext, so it is decrypted here and the plain
                        // text is re-encoded through the StreamWriter. The upload paths below
                        // therefore always receive decrypted bytes, which they may compress but
                        // never encrypt again.
                        readString = CryptoUtils.DecryptString(readString);
                        writer.Write(readString);
                        writer.Flush();
                        // Rewinding is needed because the writer leaves the position at the end of
                        // the buffer. Without it, CopyTo or Compress in the upload paths would
                        // read zero bytes and send an empty record.
                        buffer.Seek(0, SeekOrigin.Begin);

                        if (APIGatewayPut(buffer, destinationFileName, retries))
                        {
                            return true;
                        }

                        // A missing setting counts as true, so by default a failed or skipped
                        // gateway upload is retried through Cognito pool credentials.
                        var shouldFallBackToCognito = TaConfigurationFile.Instance.ReadBool("transfer.FallBackToCognito") ?? true;

                        if (shouldFallBackToCognito)
                        {
                            // The API gateway attempt may have read the buffer to its end while
                            // copying or compressing it. Rewinding again lets the Cognito path
                            // read the whole payload rather than an empty remainder.
                            buffer.Seek(0, SeekOrigin.Begin);
                            return KinesisPut(buffer, container, destinationFileName, retries);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Unable to send record to Kinesis: ", ex);
                    }
                    finally
                    {
                        // This runs on success, on failure and on exception, so the proxy outcome
                        // gathered during this upload is always persisted. Paths that return early
                        // through the API gateway still reach this Save.
                        _tacDevicePolicy.Save();
                    }
                }
            }
            return false;
        }

        public override bool HasConnectivity()
        {
            // Reachability is tested inside each upload through HasInternetConnection, so this
            // always reports true.
            return true;
        }
        #endregion
    }
}
