using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using MediatR;

namespace CodeConstellation.App.Features.Endpoints;

/// <summary>Application overview.</summary>
public sealed record GetOverviewQuery(CodeGraph Graph, CodeConstellation.Core.Views.GraphFilter Filter)
    : IRequest<AppOverview>;

/// <summary>Stored-data catalog.</summary>
public sealed record GetStoredCatalogQuery(CodeGraph Graph, CodeConstellation.Core.Views.GraphFilter Filter)
    : IRequest<StoredCatalog>;

/// <summary>Endpoint catalog.</summary>
public sealed record GetEndpointCatalogQuery(CodeGraph Graph, CodeConstellation.Core.Views.GraphFilter Filter)
    : IRequest<EndpointCatalog>;

/// <summary>Endpoint flow trace.</summary>
public sealed record GetEndpointFlowQuery(CodeGraph Graph, string EndpointId) : IRequest<EndpointFlow>;
