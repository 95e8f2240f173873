namespace CodeConstellation.Core.Endpoints;

/// <summary>The kinds of stored information and who uses them; Build, Search, Flatten, Narrow, Summary and Who sit beside this.</summary>
public sealed partial record StoredCatalog
{
    public static StoredCatalog Empty { get; } = new();

    public IReadOnlyList<StoredThing> Things { get; init; } = [];
    /// <summary>Uses of stored information the code does not name.</summary>
    public IReadOnlyList<ThingUse> Unnamed { get; init; } = [];
}

/// <summary>One kind of stored information; Id is its type's node id ("T:"), "?" for the unnamed group.</summary>
public sealed record StoredThing(string Id, string Name, string TechnicalName)
{
    /// <summary>The area it belongs to, in words.</summary>
    public string Area { get; init; } = "";
    public string? Description { get; init; }
    public IReadOnlyList<ThingUse> Uses { get; init; } = [];
    /// <summary>Endpoints that hand over to background work that changes it.</summary>
    public IReadOnlyList<StarterUse> Starters { get; init; } = [];
    public IReadOnlyList<StoredPart> Parts { get; init; } = [];
    public int ChangedBy { get; init; }
    public int ReadBy { get; init; }
    public int ChangedByBackground { get; init; }
    public int ReadByBackground { get; init; }
    /// <summary>Something open to anyone (or with no check found) changes it.</summary>
    public bool OpenToAnyone { get; init; }
}

/// <summary>One part of a stored thing; Key is dotted and unique within the thing. LinksTo is another thing's id.</summary>
public sealed record StoredPart(string Key, string Name, string Kind)
{
    public IReadOnlyList<StoredPart> Parts { get; init; } = [];
    public string? LinksTo { get; init; }
    public string? Description { get; init; }
    public string TechnicalName { get; init; } = "";
    public int ChangedBy { get; init; }
    public int ReadBy { get; init; }
}

/// <summary>A search hit: a whole thing (Part null) or one of its parts.</summary>
public sealed record StoredHit(StoredThing Thing, StoredPart? Part);

/// <summary>How one endpoint uses a stored thing. SetsParts and ReadsParts hold part keys; StepIds the steps doing it.</summary>
public sealed record ThingUse(EndpointEntry Endpoint, DataAccess Access)
{
    public bool Alters { get; init; }
    public IReadOnlyList<string> SetsParts { get; init; } = [];
    public IReadOnlyList<string> ReadsParts { get; init; } = [];
    /// <summary>It changes the thing without the code naming which parts.</summary>
    public bool PartsUnknown { get; init; }
    public Certainty Certainty { get; init; }
    public IReadOnlyList<string> StepIds { get; init; } = [];
}

/// <summary>An endpoint that starts background work (Work) which changes a thing; StepIds are the hand-over steps.</summary>
public sealed record StarterUse(EndpointEntry Endpoint, EndpointEntry Work, IReadOnlyList<string> StepIds)
{
    /// <summary>Inferred when the hand-over was worked out from the kind of item, not read from a line naming the work.</summary>
    public Certainty Certainty { get; init; }
}

[Flags]
public enum DataAccess
{
    None = 0,
    Read = 1,
    Create = 2,
    Update = 4,
    Delete = 8,
}

/// <summary>
/// A thing (or one part) seen through an access narrowing: who changes it, who reads it, who
/// handles it whole without naming the part, and who starts work that changes it.
/// </summary>
public sealed record LookupView(
    IReadOnlyList<UseLine> Changes, IReadOnlyList<UseLine> Reads, IReadOnlyList<UseLine> Whole, IReadOnlyList<StarterLine> Starts);

/// <summary>One use as a line; What says what it does, Possible draws it as "may".</summary>
public sealed record UseLine(ThingUse Use, DataAccess Does, string What, bool Possible);

public sealed record StarterLine(StarterUse Use, string What, bool Possible);
