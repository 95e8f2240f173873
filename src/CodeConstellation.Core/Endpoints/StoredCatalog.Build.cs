/*
 * Builds the stored-information catalog from the flows the filter lists. Every step's named things
 * are grouped by type id, and each type's shape is expanded into a tree of dotted part keys. Each
 * endpoint's use of the thing is then worked out from its steps and from the data touches of the
 * members it runs through. Parts fills a per-thing within map that records the keys each nested
 * type sits under. Use needs that map to turn touches on nested types into full keys, so Parts
 * must run first for each thing. Counted then tallies setters and readers per part. Saves and
 * reads that name no thing go into Unnamed.
 */
using System.Text.RegularExpressions;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Core.Endpoints;

public sealed partial record StoredCatalog
{
    /// <summary>
    /// The stored things the listed flows save or read, each with every use of it, its parts and
    /// who sets or reads them (from the data touches of the members the flow runs through).
    /// </summary>
    public static StoredCatalog Build(CodeGraph graph, GraphFilter filter, Func<string, EndpointFlow?> flowOf)
    {
        // Only listed flows contribute, so a thing that no listed flow names does not appear at
        // all.
        var flows = EndpointCatalog.Listed(graph, filter, flowOf);
        // Entries with a null or empty TypeId are dropped here. Each kept entry carries its flow
        // and step so that uses can later be grouped per endpoint.
        var touching = flows
            .SelectMany(f => f.Steps.SelectMany(s => s.Things.Where(t => !string.IsNullOrEmpty(t.TypeId)).Select(t => (Thing: t, Flow: f, Step: s))))
            .GroupBy(x => x.Thing.TypeId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // The set of every stored type id, handed to Parts so that a member whose type is itself a
        // stored thing becomes a link instead of nested parts.
        var ids = touching.Keys.ToHashSet(StringComparer.Ordinal);
        // Links back to the flow's own entry are dropped, so a flow is never listed as starting
        // itself.
        var handOvers = flows
            .SelectMany(f => f.Steps.SelectMany(s => s.Starts.Where(l => l.EntryId != f.Entry.Id).Select(l => (Flow: f, Step: s, Link: l))))
            .ToList();

        // A deferred query; it runs once, when the return statement sorts it.
        var things = touching.Select(pair =>
        {
            var (id, seen) = (pair.Key, pair.Value);
            var node = graph.Node(id);
            // The thing itself sits under the empty prefix, so touches on its own type map to bare
            // part names; Parts adds an entry for each nested type.
            var within = new Dictionary<string, List<string>>(StringComparer.Ordinal) { [id] = [""] };
            // The path starts with the thing's id, so a member of the thing's own type is not
            // expanded back into it.
            var parts = Parts(graph, id, "", ids, within, new HashSet<string>(StringComparer.Ordinal) { id });
            // Every key in the part tree; Use drops touches on members that are not parts here,
            // such as those beyond the nesting cap.
            var keys = Flatten(parts).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            // One use per endpoint, merging all of that flow's steps on the thing. Foreground
            // endpoints come first (false sorts before true), then uses are ordered by title and
            // by id.
            var uses = seen.GroupBy(x => x.Flow.Entry.Id, StringComparer.Ordinal)
                .Select(g => Use(graph, g.First().Flow, g.Select(x => x.Step).Distinct().ToList(), id, within, keys))
                .OrderBy(u => u.Endpoint.IsBackground).ThenBy(u => u.Endpoint.Title, StringComparer.Ordinal)
                .ThenBy(u => u.Endpoint.Id, StringComparer.Ordinal).ToList();
            var changers = uses.Where(u => u.Alters).Select(u => u.Endpoint.Id).ToHashSet(StringComparer.Ordinal);
            // A story that changes the thing itself is among the changers only.
            var starters = handOvers.Where(x => changers.Contains(x.Link.EntryId) && !changers.Contains(x.Flow.Entry.Id))
                .GroupBy(x => (x.Flow.Entry.Id, x.Link.EntryId))
                .Select(g => new StarterUse(g.First().Flow.Entry, uses.First(u => u.Endpoint.Id == g.Key.Item2).Endpoint,
                    g.Select(x => x.Step.Id).Distinct(StringComparer.Ordinal).ToList()) { Certainty = g.Min(x => x.Link.Certainty) })
                .OrderBy(s => s.Endpoint.Title, StringComparer.Ordinal).ThenBy(s => s.Endpoint.Id, StringComparer.Ordinal)
                .ThenBy(s => s.Work.Id, StringComparer.Ordinal).ToList();

            // Each use lands in exactly one of the four counters; for example, a foreground use
            // that alters adds one to ChangedBy.
            int Count(bool background, bool alters) => uses.Count(u => u.Endpoint.IsBackground == background && u.Alters == alters);
            // Without a graph node, the name comes from the first seen step thing, and the
            // technical name is the id after its first colon, so "T:Shop.Order" gives
            // "Shop.Order".
            return new StoredThing(id, node is null ? PlainLanguage.Words(seen[0].Thing.Name) : PlainLanguage.Words(node.Name),
                node is null ? id[(id.IndexOf(':') + 1)..] : Qualified(node))
            {
                // The area uses the project name when the namespace is empty, and is empty when
                // there is no node.
                Area = node is null ? "" : PlainLanguage.Sentence(PlainLanguage.Words(node.Namespace.Length > 0 ? node.Namespace : node.Project)),
                Description = node?.Summary,
                Uses = uses,
                Starters = starters,
                Parts = Counted(parts, uses),
                ChangedBy = Count(false, true),
                ReadBy = Count(false, false),
                ChangedByBackground = Count(true, true),
                ReadByBackground = Count(true, false),
                OpenToAnyone = uses.Any(u => u.Alters && !u.Endpoint.IsBackground && u.Endpoint.Access.Kind is AccessKind.Public or AccessKind.Unspecified),
            };
        });

        // Saves and reads that name no thing, one use per story.
        var unnamed = flows
            .Select(f => (Flow: f, Steps: f.Steps.Where(s => s.Kind is StepKind.Save or StepKind.Read && !Names(s)).ToList()))
            .Where(x => x.Steps.Count > 0)
            .Select(x => new ThingUse(x.Flow.Entry, Access(x.Steps, false, false))
            {
                Alters = x.Steps.Any(s => s.Kind == StepKind.Save),
                PartsUnknown = x.Steps.Any(s => s.Kind == StepKind.Save),
                StepIds = x.Steps.Select(s => s.Id).ToList(),
            })
            .OrderBy(u => u.Endpoint.IsBackground).ThenBy(u => u.Endpoint.Title, StringComparer.Ordinal).ToList();

        // Things are sorted by name and then by id, so the output order is stable.
        return new StoredCatalog
        {
            Things = things.OrderBy(t => t.Name, StringComparer.Ordinal).ThenBy(t => t.Id, StringComparer.Ordinal).ToList(),
            Unnamed = unnamed,
        };
    }

    /// <summary>
    /// One story's use of a thing: its steps on it, plus what its members set and read of it. A story that reads the
    /// thing, sets its parts and then saves without naming what also changes it: worked out from around that save.
    /// </summary>
    static ThingUse Use(CodeGraph graph, EndpointFlow flow, IReadOnlyList<FlowStep> steps, string id,
        Dictionary<string, List<string>> within, IReadOnlySet<string> keys)
    {
        // The entry's own member is reached as the flow reaches it: a route's action through Rest, a job's through Calls.
        var members = flow.Steps.Select(s => s.NodeId).OfType<string>().Append(flow.Entry.Id)
            .Concat(graph.Outgoing(flow.Entry.Id).Where(e => e.Kind is EdgeKind.Calls or EdgeKind.Rest).Select(e => e.TargetId))
            .Distinct(StringComparer.Ordinal);
        // Touches from every member the flow runs through, kept only for the thing or for types
        // nested in it; all other types' touches are ignored.
        var touches = members.SelectMany(m => graph.Touches.TryGetValue(m, out var t) ? t.Touches : [])
            .Where(t => within.ContainsKey(t.TypeId)).ToList();

        // Each touched part name is prefixed with every key its type sits under. For example, a
        // Sets touch of Street on a type registered under "Shipping" gives "Shipping.Street". Keys
        // outside the tree are dropped, and the result is sorted.
        List<string> KeysOf(TouchKind kind) => touches.Where(t => t.Kind == kind && t.Part.Length > 0)
            .SelectMany(t => within[t.TypeId].Select(prefix => prefix.Length == 0 ? t.Part : prefix + "." + t.Part))
            .Where(keys.Contains).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

        // This is computed before alters is known because it decides whether a bare save is
        // attributed to the thing.
        var setting = KeysOf(TouchKind.Sets);
        // Only when none of the story's own steps on the thing is a save do the flow's saves that
        // name nothing become candidates.
        List<FlowStep> bare = steps.Any(s => s.Kind == StepKind.Save) ? [] : flow.Steps.Where(s => s.Kind == StepKind.Save && !Names(s)).ToList();
        // A bare save is attributed only if members also set some part. For example, a flow that
        // reads an order, sets its Status and calls a save naming nothing gets that save added,
        // alters, and is marked Inferred.
        var inferred = bare.Count > 0 && setting.Count > 0;
        if (inferred) steps = [.. steps, .. bare];
        var alters = steps.Any(s => s.Kind == StepKind.Save);
        // Set keys count only when the use alters; otherwise they are discarded, and reads exclude
        // whatever is set.
        var sets = alters ? setting : [];
        // Create requires a Creates touch on the thing's own type, not on a nested one.
        var creates = alters && touches.Any(t => t.Kind == TouchKind.Creates && t.TypeId == id);
        // PartsUnknown is true when the use alters without creating and without naming any set
        // part.
        return new ThingUse(flow.Entry, Access(steps, creates, sets.Count > 0))
        {
            Alters = alters,
            SetsParts = sets,
            ReadsParts = KeysOf(TouchKind.Reads).Except(sets).ToList(),
            PartsUnknown = alters && !creates && sets.Count == 0,
            Certainty = inferred ? Certainty.Inferred : Certainty.Certain,
            StepIds = steps.Select(s => s.Id).Distinct(StringComparer.Ordinal).ToList(),
        };
    }

    /// <summary>Whether the step names a stored thing.</summary>
    static bool Names(FlowStep step) => step.Things.Any(t => !string.IsNullOrEmpty(t.TypeId));

    /// <summary>
    /// The word lists are compared case-insensitively against the words of each save.
    /// </summary>
    static readonly string[] Adding = ["add", "adds", "insert", "inserts", "create", "creates"];
    static readonly string[] Removing = ["remove", "removes", "delete", "deletes"];

    /// <summary>What the steps do: a read, and for saves adding, removing or (otherwise) changing, by the call's words.</summary>
    static DataAccess Access(IReadOnlyList<FlowStep> steps, bool creates, bool sets)
    {
        // Any step that is not a save counts as a read, whatever its kind.
        var access = steps.Any(s => s.Kind != StepKind.Save) ? DataAccess.Read : DataAccess.None;
        foreach (var save in steps.Where(s => s.Kind == StepKind.Save))
        {
            // The technical name and label are split on runs of non-letters, and each piece is
            // split further through PlainLanguage.Words on spaces.
            var words = Regex.Split(save.TechnicalName + " " + save.Label, "[^A-Za-z]+")
                .SelectMany(w => PlainLanguage.Words(w).Split(' ')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A Creates touch forces Create whatever the words say.
            var adds = creates || words.Overlaps(Adding);
            var removes = words.Overlaps(Removing);
            if (adds) access |= DataAccess.Create;
            if (removes) access |= DataAccess.Delete;
            // For example, sets true, creates false and adding words give Create plus Update.
            // Creates true with sets true gives Create only. A save whose words hold neither list
            // always gets Update.
            if ((sets && !creates) || !(adds || removes)) access |= DataAccess.Update;
        }
        // Flags accumulate over all saves, so one story can add, change and remove.
        return access;
    }

    /// <summary>
    /// A thing's parts from its shape, nested through types that are not stored things themselves
    /// (those are linked instead). <paramref name="within"/> gathers, per nested type, the keys it sits under.
    /// </summary>
    static IReadOnlyList<StoredPart> Parts(CodeGraph graph, string typeId, string prefix, IReadOnlySet<string> things,
        Dictionary<string, List<string>> within, IReadOnlySet<string> path)
    {
        // A type without a recorded shape has no parts, which also ends the recursion.
        if (!graph.Shapes.TryGetValue(typeId, out var shape)) return [];
        return shape.Parts.Select(p =>
        {
            var key = prefix.Length == 0 ? p.Name : prefix + "." + p.Name;
            var inner = p.Type.TypeId;
            // A part typed as another stored thing links to it and is not expanded. A part of the
            // thing's own type neither links nor expands.
            var links = inner is not null && things.Contains(inner) && inner != typeId ? inner : null;
            IReadOnlyList<StoredPart> children = [];
            // Only types not already on the path are expanded, and expansion stops once the path
            // holds four types. Each expanded type records the key it sits under in within, and a
            // type reached twice gathers both keys.
            if (inner is not null && links is null && !path.Contains(inner) && path.Count < 4
                && graph.Shapes.TryGetValue(inner, out var nested) && nested.Parts.Count > 0)
            {
                (within.TryGetValue(inner, out var list) ? list : within[inner] = []).Add(key);
                // Each branch gets its own copy of the path, so sibling parts can expand the same
                // type while the current chain still blocks cycles.
                children = Parts(graph, inner, key, things, within, new HashSet<string>(path) { inner });
            }
            // TechnicalName joins the member's type name and its name.
            return new StoredPart(key, PlainLanguage.Words(p.Name), PlainLanguage.Kind(p.Type, graph))
            {
                Parts = children,
                LinksTo = links,
                Description = p.Summary,
                TechnicalName = $"{p.Type.Name} {p.Name}",
            };
        }).ToList();
    }

    /// <summary>
    /// A use counts toward a part only by that part's exact key, so parents do not inherit their
    /// children's counts.
    /// </summary>
    static IReadOnlyList<StoredPart> Counted(IReadOnlyList<StoredPart> parts, IReadOnlyList<ThingUse> uses) =>
        parts.Select(p => p with
        {
            Parts = Counted(p.Parts, uses),
            ChangedBy = uses.Count(u => u.SetsParts.Contains(p.Key)),
            ReadBy = uses.Count(u => u.ReadsParts.Contains(p.Key)),
        }).ToList();

    /// <summary>
    /// The name is returned unqualified when the namespace is empty.
    /// </summary>
    static string Qualified(GraphNode node) => node.Namespace.Length > 0 ? node.Namespace + "." + node.Name : node.Name;
}
