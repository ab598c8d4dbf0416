using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>A record written by a monitor; fields other than the common ones are kept as they came.</summary>
    public class MonitorDataClass : DataClass
    {
        [JsonProperty("ClassVersion")]
        private string _classVersion;

        public override string ClassVersion
        {
            get { return _classVersion; }
        }

        public override DateTime DateTime { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }
}
