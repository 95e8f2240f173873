/*
 * Answers four endpoint queries by handing each to the shared StoryCache. Each handler wraps a
 * synchronous cache call in Task.Run so it runs on the thread pool. The cancellation token only
 * stops a task that has not started yet; a running cache call runs to completion.
 */
namespace CodeConstellation.App.Features.Endpoints;

using CodeConstellation.App.Services;
using MediatR;

/// <summary>
/// Endpoint queries, run off the window thread on the resident story cache.
/// </summary>
public sealed class EndpointHandlers(StoryCache stories) :
    IRequestHandler<GetEndpointCatalogQuery, CodeConstellation.Core.Endpoints.EndpointCatalog>,
    IRequestHandler<GetEndpointFlowQuery, CodeConstellation.Core.Endpoints.EndpointFlow>,
    IRequestHandler<GetStoredCatalogQuery, CodeConstellation.Core.Endpoints.StoredCatalog>, 
    IRequestHandler<GetOverviewQuery, CodeConstellation.Core.Endpoints.AppOverview>
{
    /// <summary>
    /// Passes the request's graph and filter straight to the cache, which builds the endpoint
    /// catalog.
    /// </summary>
    public Task<CodeConstellation.Core.Endpoints.EndpointCatalog> Handle(GetEndpointCatalogQuery request, CancellationToken cancellationToken) =>
        Task.Run(() => stories.Endpoints(request.Graph, request.Filter), cancellationToken);

    /// <summary>
    /// Unlike the other handlers, this one selects a single endpoint by its id rather than applying
    /// a filter.
    /// </summary>
    public Task<CodeConstellation.Core.Endpoints.EndpointFlow> Handle(GetEndpointFlowQuery request, CancellationToken cancellationToken) =>
        Task.Run(() => stories.FlowOf(request.Graph, request.EndpointId), cancellationToken);

    /// <summary>
    /// Returns the cache's stored catalog for the given graph and filter.
    /// </summary>
    public Task<CodeConstellation.Core.Endpoints.StoredCatalog> Handle(GetStoredCatalogQuery request, CancellationToken cancellationToken) =>
        Task.Run(() => stories.Stored(request.Graph, request.Filter), cancellationToken);

    /// <summary>
    /// Returns the cache's app overview for the given graph and filter.
    /// </summary>
    public Task<CodeConstellation.Core.Endpoints.AppOverview> Handle(GetOverviewQuery request, CancellationToken cancellationToken) =>
        Task.Run(() => stories.Overview(request.Graph, request.Filter), cancellationToken);
}
