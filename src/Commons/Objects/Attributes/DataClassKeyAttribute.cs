using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    /// <summary>The key ("7.23") that identifies a data class in the payload ("ClassID").</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DataClassKeyAttribute : Attribute
    {
        public DataClassKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}
