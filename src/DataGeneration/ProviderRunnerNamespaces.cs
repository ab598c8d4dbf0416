// ProviderRunner's usings name these namespaces; none of their types are needed by this library,
// so they are declared empty here.
namespace IXVEVO.TouchpointAnalyticsClient.API.Extension { }
namespace IXVEVO.TouchpointAnalyticsClient.API.Utils { }
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security.Interfaces { }
