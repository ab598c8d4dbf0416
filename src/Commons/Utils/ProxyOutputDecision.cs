namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>The outcome of the uploads so far, shared by every client of the process.</summary>
    public class ProxyOutputDecision
    {
        private static readonly ProxyOutputDecision Instance = new ProxyOutputDecision();

        public static ProxyOutputDecision GetProxyOpDecisionInstance()
        {
            return Instance;
        }

        public bool IsCurrentProxyPresent { get; set; }
        public bool HadProxyWorked { get; set; }
        public bool HadDirectWorked { get; set; }
        public bool HadNothingWorked { get; set; }
    }
}
