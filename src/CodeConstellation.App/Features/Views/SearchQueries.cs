using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Search;
using CodeConstellation.Core.Views;
using MediatR;

namespace CodeConstellation.App.Features.Views;

/// <summary>
/// Return the symbol results for the name box's text.
/// </summary>
/// <param name="Graph">The current graph.</param>
/// <param name="Text">The name box's text.</param>
public sealed record SearchSymbolsQuery(
    CodeGraph Graph,
    string Text)
    : IRequest<IReadOnlyList<SearchHit>>;

/// <summary>
/// Return the cross-kind search results for a graph and its current filter,
/// matching the query text.
/// </summary>
/// <param name="Graph">The current graph.</param>
/// <param name="Filter">The filter the search must stop at.</param>
/// <param name="Text">The query text.</param>
public sealed record SearchWorkspaceQuery(
    CodeGraph Graph,
    GraphFilter Filter,
    string Text)
    : IRequest<SearchResults>;
