using System;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class SecurityUtils
    {
        private const string Maker = "IXVEVO";

        /// <summary>
        /// True only when this library's file carries an Authenticode signature whose certificate
        /// is issued to the maker and chains to a trusted root. An unsigned build is refused.
        /// </summary>
        public static bool ValidateHPAssembly()
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(typeof(SecurityUtils).Assembly.Location));
                if ((certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "").IndexOf(Maker, StringComparison.OrdinalIgnoreCase) < 0
                    && certificate.Subject.IndexOf("O=" + Maker, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
                using (var chain = new X509Chain())
                {
                    return chain.Build(certificate);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
