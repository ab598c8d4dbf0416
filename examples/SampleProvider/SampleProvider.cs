/*
 * Shows a minimal provider: a Provider subclass that names itself and its record type, and on each
 * collection hands the collector one freshly built record with the UTC time, processor count and
 * machine name. The record type carries its key in an attribute and serializes its fields under
 * short numeric JSON names.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Examples
{
    /// <summary>A provider as a DLL in the providers folder: it reports this machine's processors and name.</summary>
    public class SampleProvider : Provider
    {
        public override string Name
        {
            get { return "SampleProvider"; }
        }

        public override Type DataClassType
        {
            get { return typeof(SampleDataClass); }
        }

        public override void CollectNewDataClasses(ProviderStateFile stateFile, IDataClassCollector collector)
        {
            // Each call passes exactly one new record to the collector, stamped with the current
            // UTC time.
            collector.Collect(this, new SampleDataClass
            {
                DateTime = DateTime.UtcNow,
                ProcessorCount = Environment.ProcessorCount,
                MachineName = Environment.MachineName
            });
        }
    }

    [DataClassKey("9.1")]
    public class SampleDataClass : DataClass
    {
        public override string ClassVersion
        {
            get { return "1.0"; }
        }

        public override DateTime DateTime { get; set; }

        /// <summary>
        /// Serialized as "1" and "2" rather than the property names, so renaming the properties
        /// leaves the JSON unchanged.
        /// </summary>
        [JsonProperty("1")]
        public int ProcessorCount { get; set; }

        [JsonProperty("2")]
        public string MachineName { get; set; }
    }
}
