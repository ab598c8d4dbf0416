using System;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Delegate to a mutex function.
    /// </summary>
    public delegate void MutexFunction();
}
