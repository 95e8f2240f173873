namespace CodeConstellation.Core.Endpoints;

/// <summary>The application at a glance, composed from the two catalogs; Build sits beside this.</summary>
public sealed partial record AppOverview
{
    public string Name { get; init; } = "";
    /// <summary>The headline.</summary>
    public string Sentence { get; init; } = "";
    public int Endpoints { get; init; }
    public int Background { get; init; }
    public IReadOnlyList<OverviewGroup> Groups { get; init; } = [];
    public IReadOnlyList<OverviewGroup> BackgroundGroups { get; init; } = [];
    public IReadOnlyList<OverviewThing> Things { get; init; } = [];
    public int UnnamedUses { get; init; }
    /// <summary>No endpoint has any check.</summary>
    public bool NoRestrictions { get; init; }
    public AccessCounts Access { get; init; } = AccessCounts.Empty;
    public Coverage Coverage { get; init; } = new(0, 0, []);
}

public sealed record OverviewGroup(string Name, int Count, IReadOnlyList<EndpointEntry> Entries);

public sealed record OverviewThing(string Id, string Name, string TechnicalName)
{
    public bool OpenToAnyone { get; init; }
    public int ChangedBy { get; init; }
    public int ReadBy { get; init; }
    public int ChangedByBackground { get; init; }
    public int ReadByBackground { get; init; }
}

/// <summary>How many stories were followed fully and which only partly.</summary>
public sealed record Coverage(int Full, int Partial, IReadOnlyList<EndpointEntry> PartialEntries);
