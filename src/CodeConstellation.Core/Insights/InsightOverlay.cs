using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Core.Insights;

/// <summary>Lays one insight over a slice: per node a mark, a value and a heat, per edge a mark.</summary>
public static class InsightOverlay
{
    public static SliceOverlay Apply(CodeGraph graph, GraphSlice slice, InsightReport report, OverlayRequest request)
    {
        switch (request.Kind)
        {
            case InsightKind.Hotspots:
                var values = slice.Nodes.Select(n => report.Metrics.TryGetValue(n.Id, out var m) ? m[request.Metric] : 0).ToList();
                var max = values.DefaultIfEmpty(0).Max();
                return new SliceOverlay(request.Kind, values, values.Select(_ => 0).ToList(), slice.Edges.Select(_ => 0).ToList(),
                    values.Select(v => max == 0 ? 0.0 : (double)v / max).ToList());
            case InsightKind.Cycles:
                // An edge is marked when both its ends (members as their type) sit in one cycle.
                var cycleOf = report.Cycles.SelectMany((c, i) => c.Members.Select(m => (m, i)))
                    .ToLookup(x => x.m, x => x.i, StringComparer.Ordinal);
                return Marked(graph, slice, request.Kind, cycleOf.Select(g => g.Key), (a, b) => cycleOf[a].Intersect(cycleOf[b]).Any());
            case InsightKind.RuleViolations:
                // A violation marks its own pair and the same pair seen a level up: namespaces or projects.
                var pairs = report.Violations.SelectMany(v => Levels(graph, v.SourceId).Zip(Levels(graph, v.TargetId)))
                    .ToHashSet();
                return Marked(graph, slice, request.Kind, report.Violations.Select(v => v.SourceId), (a, b) => pairs.Contains((a, b)));
            case InsightKind.DeadCode:
                var certain = report.DeadCode.Where(c => c.Confidence == DeadCodeConfidence.Certain).Select(c => c.Id);
                var overlay = Marked(graph, slice, request.Kind, certain, (_, _) => false);
                if (!request.IncludePublic) return overlay;
                var possible = report.DeadCode.Where(c => c.Confidence != DeadCodeConfidence.Certain).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
                return overlay with { Marks = overlay.Marks.Select((m, i) => m == 0 && possible.Contains(slice.Nodes[i].Id) ? 1 : m).ToList() };
            default:
                return SliceOverlay.None;
        }
    }

    /// <summary>
    /// Mark 2 for a marked id, 1 for what holds one (its type, namespace or project) or belongs to one; an edge gets
    /// 1 when <paramref name="joins"/> says so for its ends, members taken as their type.
    /// </summary>
    static SliceOverlay Marked(CodeGraph graph, GraphSlice slice, InsightKind kind, IEnumerable<string> ids, Func<string, string, bool> joins)
    {
        var marked = ids.ToHashSet(StringComparer.Ordinal);
        var holders = marked.SelectMany(id => Up(graph, id)).ToHashSet(StringComparer.Ordinal);
        var marks = slice.Nodes.Select(n => marked.Contains(n.Id) ? 2 : holders.Contains(n.Id) || Up(graph, n.Id).Any(marked.Contains) ? 1 : 0).ToList();
        string Lift(string id) => graph.Node(id) is { IsMember: true, ContainerId: { } c } ? c : id;
        var edgeMarks = slice.Edges.Select(e => Lift(e.SourceId) is var a && Lift(e.TargetId) is var b && a != b && joins(a, b) ? 1 : 0).ToList();
        return new SliceOverlay(kind, slice.Nodes.Select(_ => 0).ToList(), marks, edgeMarks, slice.Nodes.Select(_ => 0.0).ToList());
    }

    /// <summary>What holds a node: its type, its namespace and its project.</summary>
    static IEnumerable<string> Up(CodeGraph graph, string id)
    {
        if (graph.Node(id) is not { } n || n.Kind == NodeKind.Project) yield break;
        if (n.ContainerId is { } c) yield return c;
        if (n.IsType || n.IsMember) yield return GraphProjector.NamespaceId(n.Namespace);
        if (n.Project.Length > 0) yield return GraphProjector.ProjectId(n.Project);
    }

    /// <summary>The node itself, then its namespace and project, for lining up a pair at each level.</summary>
    static IEnumerable<string> Levels(CodeGraph graph, string id)
    {
        yield return id;
        if (graph.Node(id) is { IsType: true } n)
        {
            yield return GraphProjector.NamespaceId(n.Namespace);
            yield return GraphProjector.ProjectId(n.Project);
        }
    }
}
