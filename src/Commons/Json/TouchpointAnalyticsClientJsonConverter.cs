using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public static class TouchpointAnalyticsClientJsonConverter
    {
        /// <summary>
        /// The items of a JSON array (or the one object) as data class tokens: each of the named
        /// fields that an item lacks is set to classId.
        /// </summary>
        public static List<JToken> ParseJTokenList(string classId, string json, string[] fields)
        {
            var parsed = JToken.Parse(json);
            var items = parsed is JArray ? parsed.Children().ToList() : new List<JToken> { parsed };
            foreach (var item in items.OfType<JObject>())
            {
                foreach (var field in fields.Where(field => item[field] == null))
                {
                    item[field] = classId;
                }
            }
            return items;
        }
    }
}
