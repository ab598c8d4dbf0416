/*
 * Turns a data class into a JSON object, leaving out null properties and writing dates with the
 * library's own converter.
 */
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class DataClassUtils
    {
        /// <summary>The data class as a JSON object, led by its "ClassID" (the DataClassKey).</summary>
        public static JToken GetJsonRepresentationFromDataClass(DataClass dataClass)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            serializer.Converters.Add(new TouchpointAnalyticsClientDateTimeConverter());
            var json = JObject.FromObject(dataClass, serializer);
            // AddFirst puts ClassID ahead of the serialized properties. A class without
            // DataClassKeyAttribute still gets a ClassID, with a null value, because
            // NullValueHandling applies only to the serializer.
            json.AddFirst(new JProperty("ClassID", dataClass.GetType().GetCustomAttribute<DataClassKeyAttribute>()?.Key));
            return json;
        }
    }
}
