namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    /// <summary>A data class key as a value, for filters that decide by key.</summary>
    public sealed class DataClassKey
    {
        public DataClassKey(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public override string ToString()
        {
            return Key;
        }
    }
}
