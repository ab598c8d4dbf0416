/*
 * Any method with no parameters that returns void can be passed as this callback.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration {
    public delegate void MutexFunction();
}
