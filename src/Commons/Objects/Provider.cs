using System;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// A data provider, loaded from a DLL: it hands new data classes of its DataClassType to the
    /// collector, keeping what it has already sent in its state file.
    /// </summary>
    public abstract class Provider : IDisposable
    {
        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        /// <summary>The key of DataClassType's DataClassKey attribute.</summary>
        public string DataClassKey
        {
            get { return DataClassType.GetCustomAttribute<DataClassKeyAttribute>()?.Key; }
        }

        public abstract void CollectNewDataClasses(ProviderStateFile stateFile, IDataClassCollector collector);

        /// <summary>Told how many data classes of this run were collected.</summary>
        public virtual void UploadedProviderInfo(int dataClassesCount)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
