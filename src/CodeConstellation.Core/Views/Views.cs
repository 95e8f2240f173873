using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;

namespace CodeConstellation.Core.Views;

/// <summary>The maps. Layers3D and Galaxy are never remembered.</summary>
public enum ViewKind
{
    Solution,
    Namespaces,
    Types,
    CallGraph,
    Flows,
    Focus,
    PathBetween,
    Layers3D,
    Galaxy,
}

/// <summary>How nodes are put into clusters.</summary>
public enum Grouping
{
    Declared,
    Communities,
}

/// <summary>How the renderer arranges a slice; sent as the lower-case name.</summary>
public enum LayoutKind
{
    Force,
    Rings,
    Flow,
}

/// <summary>What to project from the graph.</summary>
public sealed record ViewRequest(ViewKind Kind, GraphFilter Filter, string? Project, string? Namespace)
{
    public string? TypeId { get; init; }
    public string? FocusId { get; init; }
    /// <summary>1 to 3.</summary>
    public int Hops { get; init; } = 1;
    public string? PathFromId { get; init; }
    public string? PathToId { get; init; }
    public Grouping Grouping { get; init; }
}

/// <summary>
/// What one map draws. A node's index is its position; every edge end is a slice node.
/// Clusters[i] indexes ClusterNames for node i (each cluster used); Weights[i] sizes node i;
/// Rings is one per node or empty. Notice is null when the slice is empty only through filters.
/// </summary>
public sealed record GraphSlice(
    ViewKind View, IReadOnlyList<GraphNode> Nodes, IReadOnlyList<GraphEdge> Edges,
    IReadOnlyList<string> ClusterNames, IReadOnlyList<int> Clusters, IReadOnlyList<int> Weights)
{
    public LayoutKind Layout { get; init; }
    public IReadOnlyList<int> Rings { get; init; } = [];
    public string? Notice { get; init; }
    /// <summary>For PathBetween with no route: the path exists the other way.</summary>
    public bool ReverseAvailable { get; init; }
}

/// <summary>Which insight to lay over the map.</summary>
public sealed record OverlayRequest
{
    public static OverlayRequest None { get; } = new();

    public InsightKind Kind { get; init; } = InsightKind.None;
    public HotspotMetric Metric { get; init; } = HotspotMetric.FanIn;
    public bool IncludePublic { get; init; }
}

/// <summary>
/// An insight laid over a slice: Values, Marks and Heat per node, EdgeMarks per edge.
/// Marks: 2 the thing itself, 1 contains or belongs to one, 0 none. Heat is 0..1.
/// </summary>
public sealed record SliceOverlay(
    InsightKind Kind, IReadOnlyList<int> Values, IReadOnlyList<int> Marks, IReadOnlyList<int> EdgeMarks, IReadOnlyList<double> Heat)
{
    public static SliceOverlay None { get; } = new(InsightKind.None, [], [], [], []);
}

/// <summary>Builds slices of the graph; the projection itself lives beside this.</summary>
public static partial class GraphProjector
{
    /// <summary>The node id of a project. "J:" collides with no other id prefix.</summary>
    public static string ProjectId(string projectName) => "J:" + projectName;
}
