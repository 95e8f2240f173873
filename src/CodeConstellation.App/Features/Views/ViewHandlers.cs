using CodeConstellation.App.Commands;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Search;
using CodeConstellation.Core.Source;
using CodeConstellation.Core.Views;
using MediatR;

namespace CodeConstellation.App.Features.Views;

/// <summary>Serves the view queries: graph slices, symbol and workspace search, and code previews.</summary>
public sealed class ViewHandlers :
    IRequestHandler<GetGraphSliceQuery, GraphSlice>,
    IRequestHandler<SearchSymbolsQuery, IReadOnlyList<SearchHit>>,
    IRequestHandler<SearchWorkspaceQuery, SearchResults>,
    IRequestHandler<GetSourcePreviewQuery, SourcePreview>
{
    /// <summary>
    /// One cap shared by symbol and workspace search, so both lists stop at thirty hits.
    /// </summary>
    private const int MaxHits = 30;

    private readonly ISourcePreviewProvider _previews;
    private readonly StoryCache _stories;

    public ViewHandlers(ISourcePreviewProvider previews, StoryCache stories)
    {
        _previews = previews;
        _stories = stories;
    }

    /// <summary>Projects a graph slice for a view query.</summary>
    public Task<GraphSlice> Handle(GetGraphSliceQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(GraphProjector.Project(request.Graph, request.Request));

    /// <summary>Ranks symbols by how they are named.</summary>
    public Task<IReadOnlyList<SearchHit>> Handle(SearchSymbolsQuery request, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<SearchHit>>(SymbolSearch.Search(request.Graph, request.Text, MaxHits));

    /// <summary>One search box finds symbols by name and members by what they show or do.</summary>
    public Task<SearchResults> Handle(SearchWorkspaceQuery request, CancellationToken cancellationToken) =>
        Task.Run(
            () =>
            {
                // Endpoints and stored members come from the story cache for this graph and
                // filter, so repeated searches can reuse them.
                var endpoints = _stories.Endpoints(request.Graph, request.Filter);
                var stored = _stories.Stored(request.Graph, request.Filter);
                return WorkspaceSearch.Search(request.Graph, endpoints, stored, request.Text, MaxHits);
            },
            cancellationToken);

    /// <summary>Inspector code reads for diagram cards.</summary>
    public Task<SourcePreview> Handle(GetSourcePreviewQuery request, CancellationToken cancellationToken) =>
        _previews.GetAsync(request.FilePath, request.StartLine, request.EndLine, cancellationToken);
}
