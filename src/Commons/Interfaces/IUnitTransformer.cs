using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>Lets the host change the unit description before a run's payload is written.</summary>
    public interface IUnitTransformer
    {
        void Transform(Unit unit);
    }
}
