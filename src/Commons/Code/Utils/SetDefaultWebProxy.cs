using System;
using System.Net;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Makes the proxy the process default (WebRequest.DefaultWebProxy) until disposed, when the
    /// earlier default comes back. With computer authentication the default credentials go to the proxy.
    /// </summary>
    public sealed class SetDefaultWebProxy : IDisposable
    {
        private readonly IWebProxy _previous;

        public SetDefaultWebProxy(WebProxy proxy, bool useComputerAuthenticationForProxy)
        {
            _previous = WebRequest.DefaultWebProxy;
            if (useComputerAuthenticationForProxy)
            {
                proxy.UseDefaultCredentials = true;
            }
            CurrentProxy = proxy;
            WebRequest.DefaultWebProxy = proxy;
        }

        public WebProxy CurrentProxy { get; private set; }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _previous;
        }
    }
}
