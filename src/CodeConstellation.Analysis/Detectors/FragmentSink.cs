/*
 * Collects what edge detectors find in one project, as a set of ordinal-keyed tables: nodes,
 * counted edges, dispatch targets, registrations, role flags, outlines, shapes, data touches and
 * an access draft. Detectors call the Add and Mark methods, which drop null ends and self-links.
 * Claim, IsClaimed and OwnerOf share one list of syntax spans, so code nested inside a claimed
 * span can be credited to a narrower owner than the member being walked. IdOf, IsEntry, Unwrap and
 * InNamespace are static helpers that keep no state.
 */
using System.Diagnostics.CodeAnalysis;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.Text;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// The write-side handle given to an <see cref="IEdgeDetector"/>: one per project fragment. Detectors
/// only record through it — nodes, edges, roles. Edges are counted per (source, target, kind).
/// </summary>
[SuppressMessage(
    "Performance",
    "CA1812:Avoid uninstantiated internal classes",
    Justification = "Instantiated by the project fragment, which is the single owner of these sinks and the access draft.")]
internal sealed class FragmentSink
{
    /// <summary>
    /// Claims are kept in insertion order and scanned linearly; among equal-length claims that
    /// cover an operation, the first one added wins.
    /// </summary>
    private readonly List<(SyntaxTree Tree, TextSpan Span, string OwnerId)> _claims = [];

    public FragmentSink(string projectName, bool isTest)
    {
        ProjectName = projectName;
        IsTest = isTest;
        // Every id table compares keys ordinally, so ids differing only in case stay separate.
        Nodes = new(StringComparer.Ordinal);
        Edges = new();
        Dispatch = new(StringComparer.Ordinal);
        Registered = new(StringComparer.Ordinal);
        Roles = new(StringComparer.Ordinal);
        Outlines = new(StringComparer.Ordinal);
        Shapes = new(StringComparer.Ordinal);
        Touches = new(StringComparer.Ordinal);
        Access = new();
    }

    public string ProjectName { get; }

    public bool IsTest { get; }

    /// <summary>The id of the member currently being analyzed.</summary>
    public string? CurrentMemberId { get; set; }

    public Dictionary<string, GraphNode> Nodes { get; }

    public Dictionary<(string Source, string Target, EdgeKind Kind), int> Edges { get; }

    /// <summary>Declared id → the implementation ids it dispatches to.</summary>
    public Dictionary<string, HashSet<string>> Dispatch { get; }

    /// <summary>Type ids marked as registered.</summary>
    public HashSet<string> Registered { get; }

    public Dictionary<string, NodeRoles> Roles { get; }

    /// <summary>The parsed body outline of each analyzed member, by member id.</summary>
    public Dictionary<string, MemberOutline> Outlines { get; }

    public Dictionary<string, DataShape> Shapes { get; }

    /// <summary>Id → the data touches recorded for it.</summary>
    public Dictionary<string, HashSet<DataTouch>> Touches { get; }

    public AccessDraft Access { get; }

    /// <summary>
    /// OriginalDefinition maps a constructed generic such as List&lt;int&gt; to the same
    /// documentation id as List&lt;T&gt;, so every use of a generic shares one node.
    /// </summary>
    public static string? IdOf(ISymbol? symbol)
        => symbol?.OriginalDefinition.GetDocumentationCommentId();

    /// <summary>Whether the id carries an <c>E:</c> or <c>B:</c> prefix.</summary>
    public static bool IsEntry(string id)
        => id.StartsWith("E:", StringComparison.Ordinal) || id.StartsWith("B:", StringComparison.Ordinal);

    /// <summary>
    /// The first node stored under an id is kept; later nodes with that id are ignored and yield
    /// false.
    /// </summary>
    public bool AddNode(GraphNode node)
        => Nodes.TryAdd(node.Id, node);

    public void AddEdge(string sourceId, string targetId, EdgeKind kind)
    {
        // Null ends and self-edges are dropped silently.
        if (sourceId is null || targetId is null || sourceId == targetId)
        {
            return;
        }

        var key = (sourceId, targetId, kind);
        // Repeated edges raise a count rather than adding entries: recording A→B as Dispatch twice
        // leaves the value 2 under that key.
        Edges[key] = Edges.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Roles combine with bitwise OR, so setting one role never clears a role set earlier.
    /// </summary>
    public void AddRole(string id, NodeRoles role)
        => Roles[id] = Roles.GetValueOrDefault(id) | role;

    public void MarkRegistered(string typeId)
    {
        if (typeId is not null)
        {
            Registered.Add(typeId);
        }
    }

    public void AddDispatch(string declaredId, string implementationId)
    {
        // Null ends and self-dispatch are dropped, as in AddEdge.
        if (declaredId is null || implementationId is null || declaredId == implementationId)
        {
            return;
        }

        // The implementation set is created on first use; duplicate implementations collapse in
        // the set.
        if (!Dispatch.TryGetValue(declaredId, out var implementations))
        {
            implementations = new(StringComparer.Ordinal);
            Dispatch[declaredId] = implementations;
        }

        implementations.Add(implementationId);
    }

    /// <summary>
    /// Records that operations lexically inside <paramref name="syntax"/> are owned by
    /// <paramref name="ownerId"/>; when claims nest, <see cref="OwnerOf"/> picks the narrowest one.
    /// </summary>
    public void Claim(SyntaxNode syntax, string ownerId)
        => _claims.Add((syntax.SyntaxTree, syntax.Span, ownerId));

    /// <summary>
    /// Matches only an identical span in the same tree instance; an enclosing or enclosed span does
    /// not count.
    /// </summary>
    public bool IsClaimed(SyntaxNode syntax)
        => _claims.Exists(c => ReferenceEquals(c.Tree, syntax.SyntaxTree) && c.Span == syntax.Span);

    public string OwnerOf(IOperation operation, string memberId)
    {
        // With no claims, every operation belongs to the member being analyzed.
        if (_claims.Count == 0) { return memberId; }

        var owner = memberId;
        var bestLength = int.MaxValue;
        foreach (var (tree, span, candidate) in _claims)
        {
            // Keeps the shortest span that contains the operation's span. With claims covering
            // 10–50 and 20–30, an operation at 22–25 goes to the second claim's owner.
            if (ReferenceEquals(tree, operation.Syntax.SyntaxTree)
                && span.Contains(operation.Syntax.Span)
                && span.Length < bestLength)
            {
                owner = candidate;
                bestLength = span.Length;
            }
        }
        return owner;
    }

    public static IOperation Unwrap(IOperation operation)
    {
        // Peels conversions, delegate creations and parentheses in any nesting until another kind
        // of operation is reached.
        while (true)
        {
            switch (operation)
            {
                case IConversionOperation conversion:
                    operation = conversion.Operand;
                    break;
                case IDelegateCreationOperation delegateCreation:
                    operation = delegateCreation.Target;
                    break;
                case IParenthesizedOperation parenthesized:
                    operation = parenthesized.Operand;
                    break;
                default:
                    return operation;
            }
        }
    }

    public static bool InNamespace(ISymbol? symbol, string ns)
    {
        var containing = symbol?.ContainingNamespace;
        // The whole dotted name must match, so a type in a nested namespace does not count as
        // being in its parent, and a type in the global namespace never matches.
        return containing is { IsGlobalNamespace: false }
               && containing.ToDisplayString() == ns;
    }
}
