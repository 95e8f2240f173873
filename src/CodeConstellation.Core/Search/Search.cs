using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Search;

/// <summary>A node found by its name; higher scores rank first.</summary>
public sealed record SearchHit(GraphNode Node, int Score);

/// <summary>One search box's findings, by section.</summary>
public sealed record SearchResults(
    IReadOnlyList<EndpointEntry> Endpoints,
    IReadOnlyList<EndpointEntry> Background,
    IReadOnlyList<StoredHit> Things,
    IReadOnlyList<AccessName> Access,
    IReadOnlyList<SearchHit> Code)
{
    public static SearchResults Empty { get; } = new([], [], [], [], []);
}
