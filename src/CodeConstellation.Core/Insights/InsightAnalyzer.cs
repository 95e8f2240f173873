/*
 * Turns the code graph into an InsightReport. Every dependency edge is first lifted to a distinct,
 * sorted list of type-to-type pairs, and that one list feeds the cycle finder (at namespace and at
 * type level), the rule checker and the fan-in/fan-out figures. Dead code is worked out separately
 * from all non-reference edges, with the same member-to-type lifting. Every result is sorted by
 * ordinal id, so the same graph always gives the same report.
 */
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using static CodeConstellation.Core.Insights.ArchitectureRules;

namespace CodeConstellation.Core.Insights;

/// <summary>Reads the whole graph by fixed rules: cycles, rule breaks, figures per node and unused code.</summary>
public static class InsightAnalyzer
{
    public static InsightReport Analyse(CodeGraph graph, IReadOnlyList<ArchitectureRule> rules)
    {
        // Only nodes in this dictionary count as types. TypeOf returns null when a node's owning
        // type is not one of them, and pairs with a null end drop out of typeEdges.
        var types = graph.Nodes.Where(n => n.IsType).ToDictionary(n => n.Id, StringComparer.Ordinal);
        string? TypeOf(string id) => graph.Node(id) is { } n && GraphProjector.TypeOf(n) is { } t && types.ContainsKey(t) ? t : null;

        // Type to type dependencies, each pair once, members counting as their type.
        var typeEdges = graph.Edges.Where(e => GraphProjector.IsDependency(e.Kind))
            .Select(e => (From: TypeOf(e.SourceId), To: TypeOf(e.TargetId)))
            .Where(p => p.From is not null && p.To is not null && p.From != p.To)
            .Select(p => (From: p.From!, To: p.To!))
            .Distinct().OrderBy(p => p.From, StringComparer.Ordinal).ThenBy(p => p.To, StringComparer.Ordinal).ToList();

        string Ns(string typeId) => GraphProjector.NamespaceId(types[typeId].Namespace);
        // Namespace cycles come from the type pairs mapped to namespace ids, leaving out pairs
        // inside one namespace. They are listed before type cycles.
        var cycles = Cycles(typeEdges.Select(p => (Ns(p.From), Ns(p.To))).Where(p => p.Item1 != p.Item2).Distinct(), CycleLevel.Namespace)
            .Concat(Cycles(typeEdges, CycleLevel.Type)).ToList();

        return new InsightReport(cycles, Violations(graph, rules, types, typeEdges, out var unmatched),
            Metrics(graph, types, typeEdges), DeadCode(graph, TypeOf), unmatched);
    }

    /// <summary>Strongly connected groups of two or more (iterative Tarjan); larger first, then by first member.</summary>
    static IEnumerable<DependencyCycle> Cycles(IEnumerable<(string From, string To)> edges, CycleLevel level)
    {
        var next = edges.ToLookup(e => e.From, e => e.To, StringComparer.Ordinal);
        // Each group's key and its targets are both taken, so nodes that are only targets get
        // visited too; next[id] gives them an empty sequence.
        var ids = next.SelectMany(g => g.Prepend(g.Key)).Distinct().Order(StringComparer.Ordinal).ToList();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var low = new Dictionary<string, int>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        var onStack = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<DependencyCycle>();
        // Roots and each node's targets are visited in ordinal order, so the cycles found do not
        // depend on the order of the edges.
        foreach (var root in ids.Where(id => !index.ContainsKey(id)))
        {
            // work stands in for the recursion: each entry holds a node and the enumerator over
            // its remaining targets.
            var work = new Stack<(string Id, IEnumerator<string> Next)>();
            void Enter(string id)
            {
                // index.Count is read before index[id] is stored, so the first node gets 0 and
                // each new node gets the next number; low starts equal to it.
                index[id] = low[id] = index.Count;
                stack.Push(id);
                onStack.Add(id);
                work.Push((id, next[id].Order(StringComparer.Ordinal).GetEnumerator()));
            }
            Enter(root);
            while (work.Count > 0)
            {
                var (id, targets) = work.Peek();
                if (targets.MoveNext())
                {
                    var target = targets.Current;
                    // An unvisited target is entered and handled on the next turn. A target still
                    // on the stack is in the current group, so low drops to its index.
                    if (!index.ContainsKey(target)) Enter(target);
                    else if (onStack.Contains(target)) low[id] = Math.Min(low[id], index[target]);
                    continue;
                }
                work.Pop();
                // When a node's targets are done, its low passes up to the node that reached it,
                // as a return from a recursive call would.
                if (work.Count > 0) low[work.Peek().Id] = Math.Min(low[work.Peek().Id], low[id]);
                // When low equals index, the node is the root of a group, and the stack down to it
                // is that group. Example: A→B and B→A give A index 0 and B index 1. B sees A on
                // the stack, so low[B] is 0 and B does not close. A then closes, popping B and A
                // to give [A, B].
                if (low[id] != index[id]) continue;
                var members = new List<string>();
                string member;
                do
                {
                    member = stack.Pop();
                    onStack.Remove(member);
                    members.Add(member);
                } while (member != id);
                // Groups of one node are skipped; both callers drop pairs with equal ends, so
                // there are no self-loops.
                if (members.Count > 1) found.Add(new DependencyCycle(level, members.Order(StringComparer.Ordinal).ToList()));
            }
        }
        return found.OrderByDescending(c => c.Members.Count).ThenBy(c => c.Members[0], StringComparer.Ordinal);
    }

    static Dictionary<string, NodeMetrics> Metrics(CodeGraph graph, Dictionary<string, GraphNode> types, List<(string From, string To)> typeEdges)
    {
        var metrics = new Dictionary<string, NodeMetrics>(StringComparer.Ordinal);
        // Member figures use only Calls and Reaches edges between existing nodes; a method calling
        // itself is not counted.
        var calls = graph.Edges.Where(e => e.Kind is EdgeKind.Calls or EdgeKind.Reaches && e.SourceId != e.TargetId
            && graph.Node(e.SourceId) is not null && graph.Node(e.TargetId) is not null).ToList();
        var callers = calls.ToLookup(e => e.TargetId, e => e.SourceId, StringComparer.Ordinal);
        var callees = calls.ToLookup(e => e.SourceId, e => e.TargetId, StringComparer.Ordinal);
        var members = graph.Nodes.Where(n => n.IsMember).ToList();
        foreach (var m in members)
        {
            // Callers and callees are counted distinct, so three calls from one method count once.
            metrics[m.Id] = new NodeMetrics(m.LinesOfCode, callers[m.Id].Distinct().Count(), callees[m.Id].Distinct().Count(), m.Complexity);
        }
        // Member complexity is summed per owning type id and becomes the Complexity of types,
        // namespaces and projects.
        var complexity = members.Where(m => m.ContainerId is not null).GroupBy(m => m.ContainerId!)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Complexity), StringComparer.Ordinal);

        // A unit (type, namespace, project) counts the distinct types outside it that depend on it or it depends on.
        void Units(Func<GraphNode, string?> unitOf)
        {
            var inward = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var outward = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var (from, to) in typeEdges)
            {
                // Pairs inside one unit are skipped. inward gathers dependent types and outward
                // the types depended on, so FanIn and FanOut count types, not edges. Example: X in
                // N1 using Y in N2 gives N2 FanIn 1 and N1 FanOut 1; a second N1 type using Y
                // raises N2 to 2.
                string? a = unitOf(types[from]), b = unitOf(types[to]);
                if (a == b) continue;
                if (b is not null) (inward.TryGetValue(b, out var i) ? i : inward[b] = new(StringComparer.Ordinal)).Add(from);
                if (a is not null) (outward.TryGetValue(a, out var o) ? o : outward[a] = new(StringComparer.Ordinal)).Add(to);
            }
            // A unit gets figures only if some type maps to it; its Lines and Complexity are sums
            // over its types.
            foreach (var unit in types.Values.Where(t => unitOf(t) is not null).GroupBy(t => unitOf(t)!))
            {
                metrics[unit.Key] = new NodeMetrics(unit.Sum(t => t.LinesOfCode), inward.GetValueOrDefault(unit.Key)?.Count ?? 0,
                    outward.GetValueOrDefault(unit.Key)?.Count ?? 0, unit.Sum(t => complexity.GetValueOrDefault(t.Id)));
            }
        }
        Units(t => GraphProjector.NamespaceId(t.Namespace));
        // Projects are matched by name. Types whose Project has no project node get a null unit
        // and add to no project figures.
        var projects = graph.Nodes.Where(n => n.Kind == NodeKind.Project).ToDictionary(n => n.Name, n => n.Id, StringComparer.Ordinal);
        Units(t => projects.GetValueOrDefault(t.Project));
        // The type level keys figures by type id, so a type's FanIn and FanOut count other types
        // only.
        Units(t => t.Id);
        return metrics;
    }

    static List<RuleViolation> Violations(CodeGraph graph, IReadOnlyList<ArchitectureRule> rules, Dictionary<string, GraphNode> types,
        List<(string From, string To)> typeEdges, out List<ArchitectureRule> unmatched)
    {
        // Each project name takes the Layer of its first project node; types look up their layer
        // through their project name.
        var layers = graph.Nodes.Where(n => n.Kind == NodeKind.Project).GroupBy(n => n.Name)
            .ToDictionary(g => g.Key, g => g.First().Layer, StringComparer.Ordinal);
        var subjects = new Dictionary<string, Subject>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes)
        {
            // Only projects, packages and types become subjects, so only their ids can appear in
            // pairs.
            if (n.Kind == NodeKind.Project) subjects[n.Id] = new Subject(n.Name, n.Layer, "");
            else if (n.Kind == NodeKind.Package) subjects[n.Id] = new Subject(n.Name, null, "", IsPackage: true);
            else if (n.IsType) subjects[n.Id] = new Subject(n.Project, layers.GetValueOrDefault(n.Project), n.Namespace);
        }
        // Project references and package use, then type dependencies.
        var pairs = graph.Edges.Where(e => e.Kind is EdgeKind.References or EdgeKind.DependsOn
                && graph.Node(e.SourceId)?.Kind == NodeKind.Project && subjects.ContainsKey(e.TargetId))
            .Select(e => (From: e.SourceId, To: e.TargetId)).Concat(typeEdges).Distinct().ToList();

        var found = new List<RuleViolation>();
        unmatched = [];
        foreach (var rule in rules.Distinct())
        {
            Func<Subject, bool> from = Selector(rule.From), to = Selector(rule.To);
            // A rule whose side matches no subject is listed as unmatched but still run; it then
            // finds no pair.
            if (!subjects.Values.Any(from) || !subjects.Values.Any(to)) unmatched.Add(rule);
            // A pair is skipped when its source also matches the To side, so code already inside
            // the forbidden side is not flagged for using it.
            found.AddRange(pairs.Where(p => from(subjects[p.From]) && to(subjects[p.To]) && !to(subjects[p.From]))
                .OrderBy(p => p.From, StringComparer.Ordinal).ThenBy(p => p.To, StringComparer.Ordinal)
                .Select(p => new RuleViolation(rule, p.From, p.To)));
        }
        return found;
    }

    /// <summary>
    /// Types and members nothing else refers to, leaving out what the compiler, a framework or a test reaches by
    /// itself; the members of an unused type are not listed again. Private and internal ones are certain.
    /// </summary>
    static List<DeadCodeCandidate> DeadCode(CodeGraph graph, Func<string, string?> typeOf)
    {
        // Injection edges run from the dependency to its consumer, so they say nothing about use of the consumer.
        var uses = graph.Edges.Where(e => e.Kind != EdgeKind.References && e.SourceId != e.TargetId).ToList();
        // Every edge target except a References target counts as used; self-edges were removed
        // above, so a member only using itself stays unused.
        var usedMembers = uses.Select(e => e.TargetId).ToHashSet(StringComparer.Ordinal);
        // A type counts as used only when the edge starts outside it, so uses among its own
        // members do not keep it alive. Ids in graph.Registered always count as used.
        var usedTypes = uses.Select(e => (Source: typeOf(e.SourceId), Target: typeOf(e.TargetId)))
            .Where(p => p.Target is not null && p.Source != p.Target).Select(p => p.Target!)
            .Concat(graph.Registered).ToHashSet(StringComparer.Ordinal);

        // Constructors, generated and test code, entries, entry points and nodes with a mediator
        // role are never candidates.
        bool Candidate(GraphNode n) => (n.IsType || n.IsMember) && n.Kind != NodeKind.Constructor && !n.IsGenerated && !n.IsTest
            && !n.IsEntry && !n.IsEntryPoint && n.Roles == NodeRoles.None;
        var deadTypes = graph.Nodes.Where(n => n.IsType && Candidate(n) && !usedTypes.Contains(n.Id)).ToList();
        var deadTypeIds = deadTypes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Members of a dead type are left out, since the type already stands for them.
        var deadMembers = graph.Nodes.Where(n => n.IsMember && Candidate(n) && !usedMembers.Contains(n.Id)
            && (n.ContainerId is null || !deadTypeIds.Contains(n.ContainerId)));

        // A type is certain when it is not public and extends nothing external; a member is
        // certain only when it is private, internal or private protected. Certain ones come first,
        // then sorted by name and id.
        return deadTypes.Select(n => (Node: n, Certain: n.Accessibility != "public" && !n.ExtendsExternal))
            .Concat(deadMembers.Select(n => (Node: n, Certain: n.Accessibility is "private" or "internal" or "private protected")))
            .OrderBy(x => x.Certain ? 0 : 1).ThenBy(x => x.Node.Name, StringComparer.Ordinal).ThenBy(x => x.Node.Id, StringComparer.Ordinal)
            .Select(x => new DeadCodeCandidate(x.Node.Id, x.Certain ? DeadCodeConfidence.Certain : DeadCodeConfidence.Possible))
            .ToList();
    }
}
