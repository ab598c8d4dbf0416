/*
 * A three-way consent value that keeps unknown apart from false.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class OwnerShipUtils
    {
        public enum ConsentEnum
        {
            CONSENT_UNKNOWN,
            CONSENT_TRUE,
            CONSENT_FALSE
        }
    }
}
