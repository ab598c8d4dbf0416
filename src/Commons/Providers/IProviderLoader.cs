/*
 * Declares the single call that returns the providers a loader found.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    public interface IProviderLoader
    {
        List<Provider> LoadProviders();
    }
}
