namespace IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces
{
    /// <summary>Marks a part that collects or sends data only with the user's consent (see ConsentHelper.ShouldCollect).</summary>
    public interface IAnalyticsConsentHelper
    {
    }
}
