namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    /// <summary>A worker the client's host runs on its web-worker schedule.</summary>
    public interface IHttpInterface
    {
        string Name { get; }

        void WebWorker();
    }
}
