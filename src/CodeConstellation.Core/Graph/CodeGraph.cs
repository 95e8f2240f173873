using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.Core.Graph;

/// <summary>The whole analysed codebase. Immutable once built; shared by reference.</summary>
public sealed class CodeGraph
{
    private readonly Lazy<IReadOnlyDictionary<string, GraphNode>> _byId;
    private readonly Lazy<ILookup<string, GraphEdge>> _outgoing;

    public CodeGraph()
    {
        _byId = new(() => Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal));
        _outgoing = new(() => Edges.ToLookup(e => e.SourceId, StringComparer.Ordinal));
    }

    /// <summary>The solution file name without its extension.</summary>
    public string SolutionName { get; init; } = "";
    public string SolutionPath { get; init; } = "";
    public IReadOnlyList<GraphNode> Nodes { get; init; } = [];
    public IReadOnlyList<GraphEdge> Edges { get; init; } = [];
    /// <summary>Project names, in order.</summary>
    public IReadOnlyList<string> Projects { get; init; } = [];
    /// <summary>Projects that could not be fully read (no compilation).</summary>
    public IReadOnlyList<string> IncompleteProjects { get; init; } = [];
    /// <summary>Data shapes by type id.</summary>
    public IReadOnlyDictionary<string, DataShape> Shapes { get; init; } = new Dictionary<string, DataShape>();
    /// <summary>Outlines by owner id (member, "E:" or "B:" id).</summary>
    public IReadOnlyDictionary<string, MemberOutline> Outlines { get; init; } = new Dictionary<string, MemberOutline>();
    /// <summary>Data touches by owner id.</summary>
    public IReadOnlyDictionary<string, MemberTouches> Touches { get; init; } = new Dictionary<string, MemberTouches>();
    /// <summary>Declared (interface or virtual) member id to the ids of its implementations.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Dispatch { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Type ids registered with dependency injection.</summary>
    public IReadOnlySet<string> Registered { get; init; } = new HashSet<string>();
    /// <summary>The app-wide access setup, merged over the projects; null when none was written.</summary>
    public AccessSetup? Access { get; init; }

    public GraphNode? Node(string id) => _byId.Value.GetValueOrDefault(id);
    public IEnumerable<GraphEdge> Outgoing(string id) => _outgoing.Value[id];
}

/// <summary>What one project contributes to the graph; all collections sorted ordinally.</summary>
public sealed record ProjectFragment(string ProjectName)
{
    public string? ProjectPath { get; init; }
    public IReadOnlyList<string> ProjectReferences { get; init; } = [];
    public IReadOnlyList<GraphNode> Nodes { get; init; } = [];
    public IReadOnlyList<GraphEdge> Edges { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Dispatch { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    public IReadOnlyList<string> Registered { get; init; } = [];
    public IReadOnlyList<MemberOutline> Outlines { get; init; } = [];
    public IReadOnlyList<DataShape> Shapes { get; init; } = [];
    public IReadOnlyList<MemberTouches> Touches { get; init; } = [];
    public AccessSetup? Access { get; init; }
    /// <summary>False when no compilation was available.</summary>
    public bool Complete { get; init; }
}
