using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>A payload: the unit and its data classes.</summary>
    public class Event
    {
        [JsonProperty("unit")]
        public Unit Unit { get; set; }

        [JsonProperty("events")]
        public List<DataClass> DataClasses { get; set; }
    }
}
