using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.Core.Graph;

/// <summary>
/// One thing in the code. Namespace and Accessibility are "" when they do not apply; FilePath is
/// null and Line 0 when unknown. Ids are unique across the graph.
/// </summary>
public sealed record GraphNode(
    string Id, NodeKind Kind, string Name, string Namespace, string Project, string Accessibility, string? FilePath, int Line)
{
    public string? Signature { get; init; }
    public string? Summary { get; init; }
    /// <summary>0 when unknown.</summary>
    public int EndLine { get; init; }
    public int LinesOfCode { get; init; }
    public int Complexity { get; init; }
    public bool IsAsync { get; init; }
    /// <summary>The id of the owning type, for members and background work.</summary>
    public string? ContainerId { get; init; }
    public bool IsGenerated { get; init; }
    public bool IsTest { get; init; }
    /// <summary>Reachable from outside the code (framework, host, public surface); dead code skips it.</summary>
    public bool IsEntryPoint { get; init; }
    public bool ExtendsExternal { get; init; }
    public string? Layer { get; init; }
    public string? TargetFramework { get; init; }
    public string? Version { get; init; }
    public string? HttpVerb { get; init; }
    public string? Route { get; init; }
    public AccessDeclaration? Access { get; init; }
    public StartSpec? Start { get; init; }
    public NodeRoles Roles { get; init; }
    /// <summary>Types inside a project or namespace node.</summary>
    public int TypeCount { get; init; }

    public bool IsType => Kind is NodeKind.Class or NodeKind.Record or NodeKind.Struct or NodeKind.Interface
        or NodeKind.Enum or NodeKind.Delegate or NodeKind.Application;

    public bool IsMember => Kind is >= NodeKind.Method and <= NodeKind.Event;

    /// <summary>An endpoint or a piece of background work: something with a story.</summary>
    public bool IsEntry => Kind is NodeKind.Endpoint or NodeKind.HttpEndpoint or NodeKind.Operation or NodeKind.Entrypoint;
}

/// <summary>A relation; Weight counts the occurrences. Inferred edges are "may reach" links.</summary>
public sealed record GraphEdge(string SourceId, string TargetId, EdgeKind Kind, int Weight)
{
    public bool Inferred { get; init; }
}
