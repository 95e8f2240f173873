/*
 * Turns the code graph into the slice one map draws. Project wraps the graph and filter in a
 * Scope, hands it to the builder for the requested view, and gets back a Draft: nodes, edges, a
 * grouping function, a layout and optionally rings. Finish then orders the nodes, merges parallel
 * edges, picks clusters and sizes each node. Scope caches each node's visibility and the filtered
 * edge list, so a builder that reads them repeatedly checks the filter only once per node.
 * Clusters come from the draft's group function, or from label propagation when communities are
 * asked for and the view supports them.
 */
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;

namespace CodeConstellation.Core.Views;

public static partial class GraphProjector
{
    /// <summary>Views whose declared groups can be swapped for worked-out communities.</summary>
    public static bool SupportsCommunities(ViewKind kind)
        => kind is ViewKind.Namespaces or ViewKind.Types or ViewKind.CallGraph or ViewKind.Flows;

    /// <summary>The slice one map draws, with the filter applied throughout.</summary>
    public static GraphSlice Project(CodeGraph graph, ViewRequest request)
    {
        // One Scope per call, so its visibility cache and edge list live only for this projection
        // and are never reused with another filter.
        var scope = new Scope(graph, request.Filter);
        // Kinds without their own case, such as Layers3D and Galaxy, fall through to Solution;
        // hops are clamped, so 0 becomes 1 and 5 becomes 3.
        var draft = request.Kind switch
        {
            ViewKind.Namespaces => Namespaces(scope, request.Project),
            ViewKind.Types => Types(scope, request.Project, request.Namespace),
            ViewKind.CallGraph => Calls(scope, request.TypeId),
            ViewKind.Flows => Flows(scope),
            ViewKind.Focus => Focus(scope, request.FocusId, Math.Clamp(request.Hops, 1, 3)),
            ViewKind.PathBetween => Path(scope, request.PathFromId, request.PathToId),
            _ => Solution(scope),
        };
        // Ordering, edge merging, clustering and sizing happen here for every view alike, not in
        // the builders.
        return Finish(request, draft);
    }

    /// <summary>The type a node stands for: itself for a type, its container for a member.</summary>
    internal static string? TypeOf(GraphNode node) => node.IsType ? node.Id : node.IsMember ? node.ContainerId : null;

    /// <summary>Edge kinds that mean "source depends on target" in code.</summary>
    internal static bool IsDependency(EdgeKind kind) => kind is EdgeKind.Calls or EdgeKind.Reaches or EdgeKind.TypeReference
        or EdgeKind.Uses or EdgeKind.Inherits or EdgeKind.Implements or EdgeKind.Dispatch;

    /// <summary>
    /// The same prefix must be used for namespace nodes and for lifted edge ends, or Finish would
    /// drop those edges as pointing at no node.
    /// </summary>
    internal static string NamespaceId(string ns) => "N:" + ns;

    /// <summary>The legend's name for a detector's edge kind.</summary>
    public static EdgeKind Display(GraphEdge edge, CodeGraph graph) => edge.Kind switch
    {
        EdgeKind.References => graph.Node(edge.SourceId)?.Kind == NodeKind.Project ? EdgeKind.ProjectReference : EdgeKind.InjectedInto,
        EdgeKind.DependsOn => EdgeKind.PackageReference,
        EdgeKind.Registers => EdgeKind.RegisteredAs,
        EdgeKind.RequestHandler => EdgeKind.HandledBy,
        EdgeKind.NotificationHandler => EdgeKind.PublishedTo,
        EdgeKind.Dispatch => EdgeKind.Sends,
        EdgeKind.Rest => EdgeKind.RoutesTo,
        EdgeKind.TypeReference => EdgeKind.Uses,
        _ => edge.Kind,
    };

    /// <summary>The filter chips name some kinds other than the legend does; this maps them onto the legend's.</summary>
    static EdgeKind Synonym(EdgeKind kind) => kind switch
    {
        EdgeKind.ProjectReferences => EdgeKind.ProjectReference,
        EdgeKind.PackageReferences => EdgeKind.PackageReference,
        EdgeKind.DependsOn or EdgeKind.DependencyInjection => EdgeKind.InjectedInto,
        EdgeKind.RegistersService or EdgeKind.Registration => EdgeKind.RegisteredAs,
        EdgeKind.HandlesMessage or EdgeKind.Handles => EdgeKind.HandledBy,
        EdgeKind.Publishes => EdgeKind.PublishedTo,
        _ => kind,
    };

    /// <summary>The graph as the filter lets it be seen.</summary>
    sealed class Scope(CodeGraph graph, GraphFilter filter)
    {
        /// <summary>
        /// Memo of Shows per node id, since a member's answer also needs its container checked.
        /// </summary>
        readonly Dictionary<string, bool> _shown = new(StringComparer.Ordinal);
        /// <summary>
        /// Hidden chip kinds translated to legend kinds, so Edges can hide an edge by its raw kind
        /// or by its displayed kind; hiding ProjectReferences hides edges displayed as
        /// ProjectReference.
        /// </summary>
        readonly HashSet<EdgeKind> _hiddenShown = filter.HiddenEdgeKinds.Select(Synonym).ToHashSet();
        /// <summary>
        /// Built on the first read of Edges, then reused for the rest of this Scope.
        /// </summary>
        List<GraphEdge>? _edges;

        public CodeGraph Graph { get; } = graph;

        public bool Shows(GraphNode node)
        {
            if (_shown.TryGetValue(node.Id, out var shown)) return shown;
            // A member or entry is shown only when it and its container both pass the filter, so
            // with HideTests a method of a test class is hidden even if the method itself is not
            // flagged; only one level of container is checked, and a missing container leaves the
            // node to decide alone.
            shown = filter.Allows(node) && (!node.IsMember && !node.IsEntry || node.ContainerId is not { } c || Graph.Node(c) is not { } owner || filter.Allows(owner));
            return _shown[node.Id] = shown;
        }

        /// <summary>
        /// An id with no node in the graph counts as hidden, so edges to unknown ids are dropped.
        /// </summary>
        public bool Shows(string id) => Graph.Node(id) is { } node && Shows(node);

        /// <summary>Edges of a shown kind whose ends are both shown nodes; self-loops left out.</summary>
        public List<GraphEdge> Edges => _edges ??= Graph.Edges
            .Where(e => e.SourceId != e.TargetId && !filter.HiddenEdgeKinds.Contains(e.Kind)
                && !_hiddenShown.Contains(Display(e, Graph)) && Shows(e.SourceId) && Shows(e.TargetId))
            .ToList();

        /// <summary>
        /// Lazy: each enumeration walks the graph again but answers from the cache.
        /// </summary>
        public IEnumerable<GraphNode> Nodes => Graph.Nodes.Where(Shows);
    }

    /// <summary>A slice before ordering, clustering and sizing. Ordered keeps the node order given.</summary>
    sealed record Draft(List<GraphNode> Nodes, List<GraphEdge> Edges, Func<GraphNode, string> Group, LayoutKind Layout)
    {
        /// <summary>
        /// Ring per node id; Finish gives ring 0 to nodes absent from this map.
        /// </summary>
        public Dictionary<string, int>? Rings { get; init; }
        /// <summary>
        /// When set, Finish keeps the builder's node order instead of sorting.
        /// </summary>
        public bool Ordered { get; init; }
        /// <summary>
        /// Notice and ReverseAvailable are set only by Path when no route exists.
        /// </summary>
        public string? Notice { get; init; }
        public bool ReverseAvailable { get; init; }
    }

    /// <summary>
    /// Shared empty draft for Focus and Path when an end is missing or hidden; Path copies it with
    /// a notice attached.
    /// </summary>
    static readonly Draft Nothing = new([], [], _ => "", LayoutKind.Force);

    /// <summary>
    /// The global namespace is the empty string; only labels and groups show "(global)", while ids
    /// keep the empty name.
    /// </summary>
    static string NamespaceName(string ns) => ns.Length == 0 ? "(global)" : ns;

    /// <summary>Projects and the packages they reference, grouped by layer.</summary>
    static Draft Solution(Scope scope)
    {
        // Counts only shown types, keyed by their Project string and matched below against project
        // nodes' Name.
        var typeCounts = scope.Nodes.Where(n => n.IsType).GroupBy(n => n.Project).ToDictionary(g => g.Key, g => g.Count());
        // Project nodes are copied with their type count; the graph's own nodes stay unchanged.
        var nodes = scope.Nodes.Where(n => n.Kind is NodeKind.Project or NodeKind.Package or NodeKind.ExternalDependency)
            .Select(n => n.Kind == NodeKind.Project ? n with { TypeCount = typeCounts.GetValueOrDefault(n.Name) } : n)
            .ToList();
        var ids = nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Only edges between the kept nodes, relabelled to legend kinds so Finish can merge them.
        var edges = scope.Edges.Where(e => ids.Contains(e.SourceId) && ids.Contains(e.TargetId))
            .Select(e => e with { Kind = Display(e, scope.Graph) }).ToList();
        // Projects without a layer group as "Other"; packages and external dependencies all group
        // as "Packages".
        string Layer(GraphNode n) => n.Kind == NodeKind.Project ? n.Layer ?? "Other" : "Packages";
        var rank = ArchitectureRules.Layers.Select((l, i) => (l, i)).ToDictionary(x => x.l, x => x.i, StringComparer.OrdinalIgnoreCase);
        // A layer not in ArchitectureRules.Layers gets rank.Count, one ring past the last known
        // layer; with four known layers, "Packages" gets ring 4 unless it is listed.
        var rings = nodes.ToDictionary(n => n.Id, n => rank.GetValueOrDefault(Layer(n), rank.Count), StringComparer.Ordinal);
        return new Draft(nodes, edges, Layer, LayoutKind.Rings) { Rings = rings };
    }

    /// <summary>One node per namespace, joined where their types depend on each other.</summary>
    static Draft Namespaces(Scope scope, string? project)
    {
        var types = scope.Nodes.Where(n => n.IsType && (project is null || n.Project == project)).ToList();
        var nodes = types.GroupBy(t => t.Namespace, StringComparer.Ordinal)
            .Select(g =>
            {
                // A namespace spread over projects is shown once, under the project holding most of it.
                var home = g.GroupBy(t => t.Project).OrderByDescending(p => p.Count()).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;
                // TypeCount counts the namespace's types across all its projects, not only its
                // home project.
                return new GraphNode(NamespaceId(g.Key), NodeKind.Namespace, NamespaceName(g.Key), g.Key, home, "", null, 0) { TypeCount = g.Count() };
            })
            .ToList();
        // Type id to namespace node id; members reach it through TypeOf in Lift, so a call from
        // A.M to B.N becomes an edge between the namespaces of A and B.
        var nsOf = types.ToDictionary(t => t.Id, t => NamespaceId(t.Namespace), StringComparer.Ordinal);
        // Every dependency kind collapses into one Uses edge per namespace pair; other kinds are
        // dropped.
        var edges = Lift(scope, id => nsOf.GetValueOrDefault(id), e => IsDependency(e.Kind) ? EdgeKind.Uses : null);
        return new Draft(nodes, edges, n => n.Project, LayoutKind.Force);
    }

    /// <summary>The types in scope, joined by what their code uses.</summary>
    static Draft Types(Scope scope, string? project, string? ns)
    {
        var nodes = scope.Nodes.Where(n => n.IsType && (project is null || n.Project == project) && (ns is null || n.Namespace == ns)).ToList();
        var ids = nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Code-use kinds merge into one Uses edge per type pair while other kinds keep their
        // legend name: two calls from A into B (weight 1 each) plus a field of type B (weight 1)
        // give one Uses A to B of weight 3, and an Inherits edge stays separate.
        var edges = Lift(scope, id => ids.Contains(id) ? id : null,
            e => (EdgeKind?)(e.Kind is EdgeKind.Calls or EdgeKind.Reaches or EdgeKind.TypeReference or EdgeKind.Uses ? EdgeKind.Uses : Display(e, scope.Graph)));
        return new Draft(nodes, edges, n => NamespaceName(n.Namespace), LayoutKind.Force);
    }

    /// <summary>
    /// Edges lifted onto the units <paramref name="unitOf"/> maps a type id to (members count as their type);
    /// one edge per unit pair and kind (null leaves the edge out), weighted by how many edges it stands for.
    /// </summary>
    static List<GraphEdge> Lift(Scope scope, Func<string, string?> unitOf, Func<GraphEdge, EdgeKind?> kind)
    {
        // Projects, packages and entries have no unit, so their edges drop out, as do edges to
        // types outside the selected ids.
        string? Unit(string id) => scope.Graph.Node(id) is { } n && TypeOf(n) is { } t ? unitOf(t) : null;
        // Edges inside one unit are removed, so calls within a type vanish from the Types view.
        return scope.Edges
            .Select(e => (Source: Unit(e.SourceId), Target: Unit(e.TargetId), Kind: kind(e), e.Weight))
            .Where(x => x.Source is not null && x.Target is not null && x.Source != x.Target && x.Kind is not null)
            .GroupBy(x => (x.Source, x.Target, x.Kind))
            .Select(g => new GraphEdge(g.Key.Source!, g.Key.Target!, g.Key.Kind!.Value, g.Sum(x => x.Weight)))
            .ToList();
    }

    /// <summary>A type's members with their callers and callees, or every call when no type is given.</summary>
    static Draft Calls(Scope scope, string? typeId)
    {
        var calls = scope.Edges.Where(e => e.Kind is EdgeKind.Calls or EdgeKind.Reaches or EdgeKind.Rest).ToList();
        HashSet<string> ids;
        if (typeId is null)
        {
            // With no type given, every end of every call-like edge is a candidate node.
            ids = calls.SelectMany(e => new[] { e.SourceId, e.TargetId }).ToHashSet(StringComparer.Ordinal);
        }
        else
        {
            // The chosen type's shown members, then their direct callers and callees, one hop
            // only.
            ids = scope.Nodes.Where(n => n.ContainerId == typeId && n.IsMember).Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            calls = calls.Where(e => ids.Contains(e.SourceId) || ids.Contains(e.TargetId)).ToList();
            ids.UnionWith(calls.SelectMany(e => new[] { e.SourceId, e.TargetId }));
        }
        // Ends that are neither members nor entries, such as types reached through Rest, are
        // dropped here with their edges.
        var nodes = ids.Select(id => scope.Graph.Node(id)!).Where(n => n.IsMember || n.IsEntry).ToList();
        var kept = nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        var edges = calls.Where(e => kept.Contains(e.SourceId) && kept.Contains(e.TargetId))
            .Select(e => e with { Kind = Display(e, scope.Graph) }).ToList();
        // Members group under their container type's name; entries without a container go to
        // "Endpoints".
        string Group(GraphNode n) => n.ContainerId is { } c && scope.Graph.Node(c) is { } t ? t.Name : n.IsEntry ? "Endpoints" : "Other";
        return new Draft(nodes, edges, Group, LayoutKind.Force);
    }

    /// <summary>
    /// Endpoints, background work, messages, handlers and the services wired into them; members are drawn as their
    /// type, so an endpoint leads to the services it reaches.
    /// </summary>
    static Draft Flows(Scope scope)
    {
        // A member stands for its container type when that type is shown; otherwise it stays
        // itself.
        string Unit(string id) => scope.Graph.Node(id) is { IsMember: true, ContainerId: { } c } && scope.Shows(c) ? c : id;
        // References from projects are left out as project references, and Reaches or Calls count
        // only when they start at an entry.
        var edges = scope.Edges.Where(e => e.Kind is EdgeKind.Rest or EdgeKind.Fires or EdgeKind.Dispatch or EdgeKind.RequestHandler
                or EdgeKind.NotificationHandler or EdgeKind.Registers
                || e.Kind == EdgeKind.References && scope.Graph.Node(e.SourceId)?.Kind != NodeKind.Project
                || e.Kind is EdgeKind.Reaches or EdgeKind.Calls && scope.Graph.Node(e.SourceId)!.IsEntry)
            .Select(e => e with { SourceId = Unit(e.SourceId), TargetId = Unit(e.TargetId), Kind = Display(e, scope.Graph) })
            .ToList();
        // Message types are the targets of Sends and the sources of HandledBy and PublishedTo,
        // after the relabelling above.
        var messages = edges.Where(e => e.Kind == EdgeKind.Sends).Select(e => e.TargetId)
            .Concat(edges.Where(e => e.Kind is EdgeKind.HandledBy or EdgeKind.PublishedTo).Select(e => e.SourceId))
            .ToHashSet(StringComparer.Ordinal);
        // Every shown entry is included even without edges, so lone endpoints still appear.
        var nodes = edges.SelectMany(e => new[] { e.SourceId, e.TargetId })
            .Concat(scope.Nodes.Where(n => n.IsEntry).Select(n => n.Id))
            .Distinct().Select(id => scope.Graph.Node(id)!)
            .Select(n => n.IsType && (messages.Contains(n.Id) || (n.Roles & (NodeRoles.Request | NodeRoles.Notification)) != 0) ? n with { Kind = NodeKind.Message } : n)
            .ToList();
        // A node in the global namespace that has a container takes the container's namespace for
        // grouping.
        string Group(GraphNode n) => NamespaceName(n.Namespace.Length == 0 && n.ContainerId is { } c && scope.Graph.Node(c) is { } t ? t.Namespace : n.Namespace);
        return new Draft(nodes, edges, Group, LayoutKind.Flow);
    }

    /// <summary>Everything within a few steps of one node, either direction.</summary>
    static Draft Focus(Scope scope, string? focusId, int hops)
    {
        // A missing or hidden focus gives an empty map with no notice.
        if (focusId is null || !scope.Shows(focusId)) return Nothing;
        // Neighbours in both directions, from visible edges only.
        var near = scope.Edges.SelectMany(e => new[] { (e.SourceId, e.TargetId), (e.TargetId, e.SourceId) })
            .ToLookup(p => p.Item1, p => p.Item2, StringComparer.Ordinal);
        var rings = new Dictionary<string, int>(StringComparer.Ordinal) { [focusId] = 0 };
        var frontier = new List<string> { focusId };
        for (var step = 1; step <= hops && frontier.Count > 0; step++)
        {
            // TryAdd keeps the first step a node is reached at and drops repeats: with A–B, B–C
            // and A–C, B and C both get ring 1 and step 2 adds nothing.
            frontier = frontier.SelectMany(id => near[id]).Where(id => rings.TryAdd(id, step)).ToList();
        }
        // All visible edges among reached nodes, including those between two outer-ring nodes.
        var edges = scope.Edges.Where(e => rings.ContainsKey(e.SourceId) && rings.ContainsKey(e.TargetId))
            .Select(e => e with { Kind = Display(e, scope.Graph) }).ToList();
        var nodes = rings.Keys.Select(id => scope.Graph.Node(id)!)
            .OrderBy(n => rings[n.Id]).ThenBy(n => n.Name, StringComparer.Ordinal).ThenBy(n => n.Id, StringComparer.Ordinal).ToList();
        return new Draft(nodes, edges, ProjectGroup, LayoutKind.Rings) { Rings = rings, Ordered = true };
    }

    /// <summary>
    /// Nodes with an empty project string group as "External".
    /// </summary>
    static string ProjectGroup(GraphNode n) => n.Project.Length > 0 ? n.Project : "External";

    /// <summary>The shortest chain of dependencies from one node to another, read left to right.</summary>
    static Draft Path(Scope scope, string? fromId, string? toId)
    {
        if (fromId is null || toId is null || !scope.Shows(fromId) || !scope.Shows(toId)) return Nothing;
        // Edges only in their own direction, so Path follows dependency direction.
        var next = scope.Edges.ToLookup(e => e.SourceId, StringComparer.Ordinal);
        var route = Route(next, fromId, toId);
        if (route is null)
        {
            var from = scope.Graph.Node(fromId)!.Name;
            var to = scope.Graph.Node(toId)!.Name;
            // The reverse route is searched only to offer swapping the ends.
            var back = Route(next, toId, fromId) is not null;
            return Nothing with
            {
                Notice = $"{from} does not depend on {to}, directly or through anything else." + (back ? $" {to} depends on {from}." : ""),
                ReverseAvailable = back,
            };
        }
        var nodes = route.Select(id => scope.Graph.Node(id)!).ToList();
        // Every edge between consecutive route nodes is drawn, so parallel edges of different
        // kinds all show.
        var edges = route.Zip(route.Skip(1)).SelectMany(p => next[p.First].Where(e => e.TargetId == p.Second))
            .Select(e => e with { Kind = Display(e, scope.Graph) }).ToList();
        // A node's ring is its position on the route, counting from 0 at the start.
        var rings = route.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i, StringComparer.Ordinal);
        return new Draft(nodes, edges, ProjectGroup, LayoutKind.Flow) { Rings = rings, Ordered = true };
    }

    /// <summary>Breadth-first along edge direction, neighbours in ordinal order; null when unreachable.</summary>
    static List<string>? Route(ILookup<string, GraphEdge> next, string from, string to)
    {
        // The start maps to itself, which marks it visited and ends the walk back.
        var cameFrom = new Dictionary<string, string>(StringComparer.Ordinal) { [from] = from };
        var queue = new Queue<string>([from]);
        // Stops as soon as the target is discovered, which already gives the fewest hops.
        while (queue.Count > 0 && !cameFrom.ContainsKey(to))
        {
            var id = queue.Dequeue();
            // Ordinal neighbour order makes ties deterministic: of two equally short routes, the
            // one through the ordinally smaller neighbour is found first.
            foreach (var target in next[id].Select(e => e.TargetId).Distinct().Order(StringComparer.Ordinal))
            {
                if (cameFrom.TryAdd(target, id)) queue.Enqueue(target);
            }
        }
        // When the start equals the target, the route is that single node.
        if (!cameFrom.ContainsKey(to)) return null;
        var route = new List<string> { to };
        while (route[^1] != from) route.Add(cameFrom[route[^1]]);
        route.Reverse();
        return route;
    }

    /// <summary>Orders, merges, clusters and sizes a draft into the slice the renderer takes.</summary>
    static GraphSlice Finish(ViewRequest request, Draft draft)
    {
        // Unordered drafts are sorted by group, name, then id, so the order is repeatable.
        var nodes = (draft.Ordered ? draft.Nodes
                : draft.Nodes.OrderBy(draft.Group, StringComparer.Ordinal).ThenBy(n => n.Name, StringComparer.Ordinal).ThenBy(n => n.Id, StringComparer.Ordinal).ToList())
            .Select(n => n.Kind switch { NodeKind.Endpoint => n with { Kind = NodeKind.HttpEndpoint }, NodeKind.Operation => n with { Kind = NodeKind.Entrypoint }, _ => n })
            .ToList();
        // Node ids must be unique in a draft: ToDictionary throws on a repeated id.
        var index = nodes.Select((n, i) => (n.Id, i)).ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
        // Parallel edges of one kind merge: weights 2 and 3 with one inferred give weight 5, not
        // inferred; edges then follow node order.
        var edges = draft.Edges.Where(e => e.SourceId != e.TargetId && index.ContainsKey(e.SourceId) && index.ContainsKey(e.TargetId))
            .GroupBy(e => (e.SourceId, e.TargetId, e.Kind))
            .Select(g => g.First() with { Weight = g.Sum(e => e.Weight), Inferred = g.All(e => e.Inferred) })
            .OrderBy(e => index[e.SourceId]).ThenBy(e => index[e.TargetId]).ThenBy(e => e.Kind)
            .ToList();

        // Communities only when requested and the view supports them; otherwise the draft's
        // declared groups.
        var (names, clusters) = request.Grouping == Grouping.Communities && SupportsCommunities(request.Kind)
            ? Communities(nodes, edges, index)
            : Declared(nodes, draft.Group);
        // Degree counts merged edges at both ends.
        var degree = new int[nodes.Count];
        foreach (var e in edges)
        {
            degree[index[e.SourceId]]++;
            degree[index[e.TargetId]]++;
        }
        // Projects and namespaces are sized by type count with a minimum of 1; other nodes by 1 +
        // degree, so a node with 3 edges gets 4.
        var weights = nodes.Select((n, i) => n.Kind is NodeKind.Project or NodeKind.Namespace ? Math.Max(1, n.TypeCount) : 1 + degree[i]).ToList();

        return new GraphSlice(request.Kind, nodes, edges, names, clusters, weights)
        {
            Layout = draft.Layout,
            Rings = draft.Rings is { } rings ? nodes.Select(n => rings.GetValueOrDefault(n.Id)).ToList() : [],
            Notice = draft.Notice,
            ReverseAvailable = draft.ReverseAvailable,
        };
    }

    static (List<string> Names, List<int> Clusters) Declared(List<GraphNode> nodes, Func<GraphNode, string> group)
    {
        // Cluster names sorted ordinally; each node gets the index of its group's name.
        var names = nodes.Select(group).Distinct().Order(StringComparer.Ordinal).ToList();
        var at = names.Select((name, i) => (name, i)).ToDictionary(x => x.name, x => x.i, StringComparer.Ordinal);
        return (names, nodes.Select(n => at[group(n)]).ToList());
    }

    /// <summary>
    /// Label propagation: each node in turn takes the label its neighbours carry most weight for (lowest label on a
    /// tie) until nothing changes. Each group is named after its best-connected node; lone nodes share one group.
    /// </summary>
    static (List<string> Names, List<int> Clusters) Communities(List<GraphNode> nodes, List<GraphEdge> edges, Dictionary<string, int> index)
    {
        // Undirected weighted neighbour lists; an edge in each direction between the same pair
        // adds both.
        var near = nodes.Select(_ => new List<(int Other, int Weight)>()).ToArray();
        foreach (var e in edges)
        {
            int a = index[e.SourceId], b = index[e.TargetId];
            near[a].Add((b, e.Weight));
            near[b].Add((a, e.Weight));
        }
        // Each node starts with its own index as label.
        var label = Enumerable.Range(0, nodes.Count).ToArray();
        // At most 30 rounds; labels change in place, so later nodes in a round see earlier nodes'
        // new labels.
        for (var round = 0; round < 30; round++)
        {
            var changed = false;
            for (var i = 0; i < nodes.Count; i++)
            {
                if (near[i].Count == 0) continue;
                // Example: neighbours labelled 4 (weight 2) and 7 (weights 1 and 1) tie at 2, and
                // the lower label 4 wins.
                var best = near[i].GroupBy(x => label[x.Other]).Select(g => (Label: g.Key, Weight: g.Sum(x => x.Weight)))
                    .OrderByDescending(x => x.Weight).ThenBy(x => x.Label).First().Label;
                changed |= best != label[i];
                label[i] = best;
            }
            if (!changed) break;
        }

        // A node's strength is the total weight of its edges, used to pick each group's hub.
        var strength = near.Select(list => list.Sum(x => x.Weight)).ToArray();
        var names = new List<string>();
        var at = new Dictionary<int, int>();
        var clusters = new List<int>();
        for (var i = 0; i < nodes.Count; i++)
        {
            var members = Enumerable.Range(0, nodes.Count).Where(j => label[j] == label[i]);
            // Unconnected nodes share key -1, which no real label reaches, giving one
            // "Unconnected" cluster.
            var key = near[i].Count == 0 ? -1 : label[i];
            if (!at.TryGetValue(key, out var cluster))
            {
                // Hub is the strongest member, ties broken by name.
                var hub = members.OrderByDescending(j => strength[j]).ThenBy(j => nodes[j].Name, StringComparer.Ordinal).First();
                // Clusters are numbered in order of first appearance in the node list.
                at[key] = cluster = names.Count;
                names.Add(key < 0 ? "Unconnected" : "Around " + nodes[hub].Name);
            }
            clusters.Add(cluster);
        }
        return (names, clusters);
    }
}
