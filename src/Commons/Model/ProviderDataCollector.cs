using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>A provider as the collection filter sees it: its name and data class key.</summary>
    public class ProviderDataCollector
    {
        public ProviderDataCollector(string name, DataClassKey dataClassKey)
        {
            Name = name;
            DataClassKey = dataClassKey;
        }

        public string Name { get; private set; }

        public DataClassKey DataClassKey { get; private set; }
    }
}
