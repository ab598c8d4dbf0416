using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>The file where a provider keeps its own state between runs.</summary>
    public class ProviderStateFile
    {
        public ProviderStateFile(FileInfo file)
        {
            File = file;
        }

        public FileInfo File { get; private set; }
    }
}
