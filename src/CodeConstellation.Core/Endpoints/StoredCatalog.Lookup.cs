namespace CodeConstellation.Core.Endpoints;

public sealed partial record StoredCatalog
{
    /// <summary>
    /// Whole things whose words hold every word of the text (all of them for no text), then parts
    /// that do, counting the thing's name, where at least one word is the part's own.
    /// </summary>
    public static IReadOnlyList<StoredHit> Search(StoredCatalog catalog, string text)
    {
        var words = EndpointCatalog.Words(text);
        var things = catalog.Things
            .Where(t => EndpointCatalog.Holds(words, t.Name, t.TechnicalName, t.Area, t.Description ?? ""))
            .Select(t => new StoredHit(t, null));
        if (words.Count == 0) return things.ToList();
        return things.Concat(catalog.Things.SelectMany(t => Flatten(t.Parts)
                .Where(p => EndpointCatalog.Holds(words, [t.Name, .. Fields(p)]) && words.Any(w => EndpointCatalog.Holds([w], Fields(p))))
                .Select(p => new StoredHit(t, p))))
            .ToList();

        static string[] Fields(StoredPart p) => [p.Name, p.Key, p.TechnicalName, p.Description ?? ""];
    }

    /// <summary>Every part, depth first, each before its own parts.</summary>
    public static IEnumerable<StoredPart> Flatten(IReadOnlyList<StoredPart> parts) =>
        parts.SelectMany(p => Flatten(p.Parts).Prepend(p));

    /// <summary>
    /// The thing, or one part of it, under an access narrowing: what changes it, what reads it,
    /// what handles it whole without naming the part, and what starts work that changes it.
    /// </summary>
    public static LookupView Narrow(StoredThing thing, string? partKey, AccessFilter? access)
    {
        var uses = thing.Uses.Where(u => EndpointCatalog.Allows(access, u.Endpoint)).ToList();
        var part = partKey is null ? null : Flatten(thing.Parts).FirstOrDefault(p => p.Key == partKey);
        var what = part is null ? "the " + thing.Name : "the " + part.Name;
        bool Changes(ThingUse u) => u.Alters && (part is null || Under(u.SetsParts, partKey));

        var changes = uses.Where(Changes).ToList();
        var reads = uses.Where(u => !Changes(u) && (part is null ? !u.Alters : Under(u.ReadsParts, partKey))).ToList();
        var whole = part is null ? [] : uses.Except(changes).Except(reads).ToList();

        UseLine Line(ThingUse u, bool change, string of) => change
            ? new UseLine(u, Changed(u.Access), Doing(Changed(u.Access), of, thing.Name, u.PartsUnknown), u.Certainty != Certainty.Certain)
            : new UseLine(u, DataAccess.Read, "Reads " + of, u.Certainty != Certainty.Certain);

        var starts = thing.Starters
            .Where(s => EndpointCatalog.Allows(access, s.Endpoint)
                && (part is null || thing.Uses.Any(u => u.Endpoint.Id == s.Work.Id && (Under(u.SetsParts, partKey) || u.PartsUnknown))))
            .Select(s => new StarterLine(s, $"Starts “{s.Work.Title}”, which changes {what}", s.Certainty != Certainty.Certain))
            .ToList();
        return new LookupView(changes.Select(u => Line(u, true, what)).ToList(), reads.Select(u => Line(u, false, what)).ToList(),
            whole.Select(u => Line(u, u.Alters, "the " + thing.Name)).ToList(), starts);
    }

    /// <summary>In a sentence or two: how many endpoints and pieces of background work use it, and how.</summary>
    public static string Summary(StoredThing thing)
    {
        var endpoints = thing.ChangedBy + thing.ReadBy;
        var background = thing.ChangedByBackground + thing.ReadByBackground;
        var lines = new List<string>
        {
            endpoints == 0
                ? $"No endpoint was seen using the {thing.Name}."
                : $"{Count(endpoints, "endpoint", "endpoints")} {(endpoints == 1 ? "uses" : "use")} the {thing.Name}: "
                  + PlainLanguage.List(Split(thing.ChangedBy, thing.ReadBy)) + ".",
        };
        if (background > 0)
            lines.Add(PlainLanguage.Sentence(StartWords.Count(background)) + " also " + (background == 1 ? "uses" : "use") + " it: "
                      + PlainLanguage.List(Split(thing.ChangedByBackground, thing.ReadByBackground)) + ".");
        var starters = thing.Starters.Select(s => s.Endpoint.Id).Distinct(StringComparer.Ordinal).Count();
        if (starters > 0)
            lines.Add($"{Count(starters, "endpoint starts", "endpoints start")} background work that changes it.");
        return string.Join(" ", lines);

        static List<string> Split(int changed, int read) =>
            [.. changed > 0 ? [$"{changed} can change it"] : Array.Empty<string>(),
             .. read > 0 ? [$"{read} only {(read == 1 ? "reads" : "read")} it"] : Array.Empty<string>()];
    }

    /// <summary>Who is allowed to change the thing (or the part): the access of each endpoint that can, in words.</summary>
    public static string Who(StoredThing thing, string? partKey)
    {
        var changers = thing.Uses.Where(u => u.Alters && (partKey is null || u.PartsUnknown || Under(u.SetsParts, partKey))).ToList();
        var endpoints = changers.Where(u => !u.Endpoint.IsBackground).Select(u => u.Endpoint).ToList();
        if (endpoints.Count == 0)
            return changers.Count == 0 ? "" : "Only background work changes it, and nobody asks for that.";
        var who = endpoints.GroupBy(e => e.Access.Text, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => PlainLanguage.Lower(g.Key) + " (" + (g.Count() == 1 ? g.First().Title : Count(g.Count(), "endpoint", "endpoints")) + ")");
        return "Who can change " + (partKey is null ? "it" : "this") + ": " + string.Join("; ", who) + ".";
    }

    /// <summary>Whether any of the keys is the part or sits inside it.</summary>
    static bool Under(IReadOnlyList<string> keys, string? partKey) =>
        keys.Any(k => k == partKey || k.StartsWith(partKey + ".", StringComparison.Ordinal));

    static DataAccess Changed(DataAccess access) =>
        (access & ~DataAccess.Read) is var changed and not DataAccess.None ? changed : DataAccess.Update;

    /// <summary>"Adds a new order and removes the order", from the change flags.</summary>
    static string Doing(DataAccess does, string what, string name, bool unknownParts) => PlainLanguage.Sentence(PlainLanguage.List(
    [
        .. does.HasFlag(DataAccess.Create) ? [$"adds a new {name}"] : Array.Empty<string>(),
        .. does.HasFlag(DataAccess.Update) ? [unknownParts ? $"saves {what} again" : $"changes {what}"] : Array.Empty<string>(),
        .. does.HasFlag(DataAccess.Delete) ? [$"removes {what}"] : Array.Empty<string>(),
    ]));

    static string Count(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";
}
