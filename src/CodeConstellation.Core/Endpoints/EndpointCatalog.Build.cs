using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Core.Endpoints;

public sealed partial record EndpointCatalog
{
    /// <summary>Every endpoint and piece of background work the filter leaves, with its flow.</summary>
    public static EndpointCatalog Build(CodeGraph graph, GraphFilter filter, Func<string, EndpointFlow?> flowOf)
    {
        var flows = Listed(graph, filter, flowOf);
        var endpoints = flows.Where(f => !f.Entry.IsBackground).Select(f => f.Entry).ToList();
        var listed = flows.Select(f => f.Entry.Id).ToHashSet(StringComparer.Ordinal);

        // Who starts each piece of work: every listed flow's hand-overs, turned round; a starter named
        // in the code outranks one worked out from the kind of item.
        var startedBy = flows
            .SelectMany(f => f.Steps.SelectMany(s => s.Starts)
                .Where(l => listed.Contains(l.EntryId) && l.EntryId != f.Entry.Id)
                .Select(l => (Work: l.EntryId, Link: new WorkLink(f.Entry.Id, f.Entry.Title, l.Certainty))))
            .GroupBy(x => x.Work, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<WorkLink>)g.Select(x => x.Link)
                .GroupBy(l => l.EntryId, StringComparer.Ordinal).Select(s => s.MinBy(l => l.Certainty)!)
                .OrderBy(l => l.Title, StringComparer.Ordinal).ThenBy(l => l.EntryId, StringComparer.Ordinal).ToList(),
                StringComparer.Ordinal);

        return new EndpointCatalog
        {
            Total = endpoints.Count,
            BackgroundTotal = flows.Count - endpoints.Count,
            Groups = endpoints.OrderBy(e => e.Route, StringComparer.Ordinal).ThenBy(e => e.Action)
                .GroupBy(e => e.Group, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new EndpointGroup(g.Key, g.ToList())).ToList(),
            Background = flows.Select(f => f.Entry).Where(e => e.IsBackground).OrderBy(e => e.Title, StringComparer.Ordinal)
                .GroupBy(e => e.Start?.Kind ?? StartKind.Other).OrderBy(g => g.Key)
                .Select(g => new EndpointGroup(StartGroup(g.Key), g.ToList())).ToList(),
            StartedBy = startedBy,
            Access = new AccessCounts(endpoints.GroupBy(e => e.Access.Kind).ToDictionary(g => g.Key, g => g.Count())),
            AccessNames = Names(endpoints, e => e.Access.Roles, false)
                .Concat(Names(endpoints, e => e.Access.Rules.Select(r => r.Name), true)).ToList(),
        };
    }

    /// <summary>
    /// The endpoints (or, with <paramref name="background"/>, the background work) whose words hold
    /// every word of the text, narrowed by action, by whether they change data and by who is allowed.
    /// </summary>
    public static IReadOnlyList<EndpointEntry> Search(
        EndpointCatalog catalog, string text, EndpointAction? action, bool changesOnly, AccessFilter? access, bool background)
    {
        var words = Words(text);
        return (background ? catalog.Background : catalog.Groups).SelectMany(g => g.Entries)
            .Where(e => action is null || (!e.IsBackground && e.Action == action))
            .Where(e => !changesOnly || e.ChangesData == Known.Yes)
            .Where(e => Allows(access, e))
            .Where(e => Holds(words, e.Title, e.Route, e.Group, e.TechnicalName, PlainLanguage.Words(e.TechnicalName), e.Start?.Text ?? ""))
            .ToList();
    }

    /// <summary>
    /// The entries grouped by who is allowed: one group per access kind, except that an endpoint
    /// naming roles or rules sits in one group per name (so it may appear more than once).
    /// </summary>
    public static IReadOnlyList<EndpointGroup> ByAccess(EndpointCatalog catalog, IReadOnlyList<EndpointEntry> entries, bool technical)
    {
        // Names keep the catalog's order (roles, then rules); kinds keep the enum's.
        var order = catalog.AccessNames.Select((n, i) => (n, i))
            .ToDictionary(x => (x.n.IsRule, x.n.Name), x => x.i);
        return entries
            .SelectMany(e => Headings(e, technical).Select(h => (Heading: h, Entry: e)))
            .GroupBy(x => x.Heading)
            .OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Name is { } n ? order.GetValueOrDefault((g.Key.IsRule, n), int.MaxValue) : -1)
            .ThenBy(g => g.Key.Text, StringComparer.Ordinal)
            .Select(g => new EndpointGroup(g.Key.Text, g.Select(x => x.Entry).ToList()))
            .ToList();
    }

    static IEnumerable<(AccessKind Kind, bool IsRule, string? Name, string Text)> Headings(EndpointEntry entry, bool technical)
    {
        var access = entry.Access;
        if (access.Roles.Count == 0 && access.Rules.Count == 0)
            return [(access.Kind, false, null, AccessWords.Heading(access.Kind))];
        return access.Roles.Select(r => (AccessKind.AuthorisedRoles, false, (string?)r, AccessWords.RoleHeading(r)))
            .Concat(access.Rules.Select(r => (AccessKind.AuthorisedPolicy, true, (string?)r.Name, AccessWords.RuleHeading(r.Name, technical))));
    }

    /// <summary>Whether a filter (null or all-null: none) lets this entry through.</summary>
    internal static bool Allows(AccessFilter? filter, EndpointEntry entry) =>
        filter is null
        || ((filter.Kind is null || filter.Kind == entry.Access.Kind)
            && (filter.Role is null || entry.Access.Roles.Contains(filter.Role, StringComparer.Ordinal))
            && (filter.Rule is null || entry.Access.Rules.Any(r => r.Name == filter.Rule)));

    /// <summary>The flows of every endpoint and background node the filter leaves, in id order.</summary>
    internal static IReadOnlyList<EndpointFlow> Listed(CodeGraph graph, GraphFilter filter, Func<string, EndpointFlow?> flowOf) =>
        graph.Nodes.Where(n => n.IsEntry && filter.Allows(n))
            .Select(n => n.Id).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(flowOf).OfType<EndpointFlow>().ToList();

    /// <summary>The lower-case words of a search; each must be found, in its singular form.</summary>
    internal static IReadOnlyList<string> Words(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => PlainLanguage.Singular(w.ToLowerInvariant())).ToList();

    internal static bool Holds(IReadOnlyList<string> words, params string[] fields) =>
        words.All(w => fields.Any(f => f.Contains(w, StringComparison.OrdinalIgnoreCase)));

    static IEnumerable<AccessName> Names(IReadOnlyList<EndpointEntry> endpoints, Func<EndpointEntry, IEnumerable<string>> of, bool rule) =>
        endpoints.SelectMany(e => of(e).Distinct(StringComparer.Ordinal))
            .GroupBy(n => n, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new AccessName(g.Key, PlainLanguage.Words(g.Key), rule, g.Count(),
                rule ? new AccessFilter(null, null, g.Key) : new AccessFilter(null, g.Key, null)));

    static string StartGroup(StartKind kind) => kind switch
    {
        StartKind.Host => "Runs all the time",
        StartKind.Process => "When it starts up",
        StartKind.Trigger => "On a schedule",
        StartKind.Message => "When a message arrives",
        StartKind.Queued => "Handed over to be done later",
        _ => "Other",
    };
}
