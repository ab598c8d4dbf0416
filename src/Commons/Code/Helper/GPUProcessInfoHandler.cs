using System.Diagnostics;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>Ends the graphics-information helper processes the graphics providers start, when they are asked to.</summary>
    public class GPUProcessInfoHandler
    {
        private const string GpuInfoProcessName = "TouchpointGpuInfo";

        /// <summary>Set by a graphics provider whose helper process must not outlive the run.</summary>
        public static bool KillGpuProcess { get; set; }

        public void KillAllGpuProcess()
        {
            foreach (var process in Process.GetProcessesByName(GpuInfoProcessName))
            {
                process.Kill();
            }
        }
    }
}
