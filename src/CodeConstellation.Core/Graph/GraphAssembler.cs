/*
 * The fragments are folded in order. Repeated projects are dropped first, and each kept fragment
 * is then poured into id-keyed dictionaries where TryAdd leaves earlier entries untouched.
 * Dispatch and registrations are unioned instead, and access setups are merged pairwise, each
 * earlier value winning per part. Project nodes then get type counts, and everything is sorted
 * into the graph, so fragment order decides which copy of a repeated id survives.
 */
using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.Core.Graph;

/// <summary>
/// Merges the per-project fragments into one <see cref="CodeGraph"/>, in the order given. A project seen twice
/// (multi-targeted: same name or same file) counts once, and an id repeated across projects keeps its first
/// node, edge, outline, shape and touches, so ids stay unique. Output is sorted ordinally.
/// </summary>
public static class GraphAssembler
{
    public static CodeGraph Assemble(string solutionPath, IReadOnlyList<ProjectFragment> fragments)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The single & runs both checks on every fragment, so its name and its path are both
        // recorded even when one of them repeats. Paths are compared ignoring case.
        var kept = fragments.Where(f => names.Add(f.ProjectName) & (f.ProjectPath is null || paths.Add(f.ProjectPath))).ToList();

        var nodes = new Dictionary<string, GraphNode>(StringComparer.Ordinal);
        // Edges are keyed by source, target and kind, so two kinds between the same pair are both
        // kept.
        var edges = new Dictionary<(string, string, EdgeKind), GraphEdge>();
        var outlines = new Dictionary<string, MemberOutline>(StringComparer.Ordinal);
        var shapes = new Dictionary<string, DataShape>(StringComparer.Ordinal);
        var touches = new Dictionary<string, MemberTouches>(StringComparer.Ordinal);
        var dispatch = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        var registered = new HashSet<string>(StringComparer.Ordinal);
        AccessSetup? access = null;

        foreach (var fragment in kept)
        {
            foreach (var node in fragment.Nodes) nodes.TryAdd(node.Id, node);
            // Self-loops are dropped.
            foreach (var edge in fragment.Edges)
                if (edge.SourceId != edge.TargetId) edges.TryAdd((edge.SourceId, edge.TargetId, edge.Kind), edge);
            foreach (var outline in fragment.Outlines) outlines.TryAdd(outline.OwnerId, outline);
            foreach (var shape in fragment.Shapes) shapes.TryAdd(shape.TypeId, shape);
            foreach (var touch in fragment.Touches) touches.TryAdd(touch.OwnerId, touch);
            foreach (var (declared, implementations) in fragment.Dispatch)
            {
                // Implementations from all fragments are unioned instead of first-wins, and the
                // ordinal SortedSet keeps them unique and sorted.
                if (!dispatch.TryGetValue(declared, out var set)) dispatch[declared] = set = new(StringComparer.Ordinal);
                set.UnionWith(implementations);
            }
            registered.UnionWith(fragment.Registered);
            // Starts from null, so the first fragment with a setup supplies it unchanged.
            access = Merge(access, fragment.Access);
        }

        // Types are counted from the merged nodes by their Project value, so a type kept from an
        // earlier fragment counts toward that fragment's project.
        var typeCounts = nodes.Values.Where(n => n.IsType).GroupBy(n => n.Project, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // A project node with no types gets a count of zero from GetValueOrDefault.
        return new CodeGraph
        {
            SolutionName = Path.GetFileNameWithoutExtension(solutionPath),
            SolutionPath = solutionPath,
            Nodes = nodes.Values
                .Select(n => n.Kind == NodeKind.Project ? n with { TypeCount = typeCounts.GetValueOrDefault(n.Name) } : n)
                .OrderBy(n => n.Id, StringComparer.Ordinal).ToList(),
            Edges = edges.Values.OrderBy(e => e.SourceId, StringComparer.Ordinal)
                .ThenBy(e => e.TargetId, StringComparer.Ordinal).ThenBy(e => e.Kind).ToList(),
            Projects = kept.Select(f => f.ProjectName).ToList(),
            IncompleteProjects = kept.Where(f => !f.Complete).Select(f => f.ProjectName).ToList(),
            Shapes = shapes,
            Outlines = outlines,
            Touches = touches,
            Dispatch = dispatch.ToDictionary(d => d.Key, d => (IReadOnlyList<string>)d.Value.ToList(), StringComparer.Ordinal),
            Registered = registered,
            Access = access,
        };
    }

    /// <summary>One app-wide setup: the first project to state each part wins; named rules are kept once by name.</summary>
    static AccessSetup? Merge(AccessSetup? merged, AccessSetup? next) =>
        merged is null || next is null ? merged ?? next : merged with
        {
            Fallback = merged.Fallback ?? next.Fallback,
            Default = merged.Default ?? next.Default,
            AllControllers = merged.AllControllers ?? next.AllControllers,
            AllRoutes = merged.AllRoutes ?? next.AllRoutes,
            Rules = merged.Rules.Concat(next.Rules).DistinctBy(r => r.Name, StringComparer.Ordinal).ToList(),
        };
}
