/*
 * Contract through which providers pass records: a typed data class with its provider, or a ready
 * JSON token; canPublish defaults to true.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IDataClassCollector
    {
        void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass;

        void Collect(JToken dataClassToken, int dataClassTokenSize = 0, bool canPublish = true);

        void Flush();

        void InitializeProvider(Provider provider);
    }
}
