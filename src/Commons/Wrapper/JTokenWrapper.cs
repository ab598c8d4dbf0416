using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public static class JTokenWrapper
    {
        /// <summary>The value at the path as T, or default(T) when the path is missing or null.</summary>
        public static T SelectJToken<T>(this JToken token, string path)
        {
            var selected = token.SelectToken(path);
            return selected == null || selected.Type == JTokenType.Null ? default(T) : selected.ToObject<T>();
        }
    }
}
