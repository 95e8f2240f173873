namespace CodeConstellation.Core.Endpoints;

/// <summary>Every endpoint and piece of background work, grouped; Build, Search and ByAccess sit beside this.</summary>
public sealed partial record EndpointCatalog
{
    public static EndpointCatalog Empty { get; } = new();

    public int Total { get; init; }
    public int BackgroundTotal { get; init; }
    public IReadOnlyList<EndpointGroup> Groups { get; init; } = [];
    public IReadOnlyList<EndpointGroup> Background { get; init; } = [];
    /// <summary>By background entry id: the entries that start it.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<WorkLink>> StartedBy { get; init; } = new Dictionary<string, IReadOnlyList<WorkLink>>();
    public AccessCounts Access { get; init; } = AccessCounts.Empty;
    public IReadOnlyList<AccessName> AccessNames { get; init; } = [];
}

/// <summary>One endpoint or piece of background work. Id is its graph node id ("E:" or "B:").</summary>
public sealed record EndpointEntry(string Id, string Title, string Route, EndpointAction Action)
{
    /// <summary>The area it belongs to.</summary>
    public string Group { get; init; } = "";
    public bool IsBackground { get; init; }
    /// <summary>Why background work runs; null for endpoints.</summary>
    public StartStatement? Start { get; init; }
    public required AccessStatement Access { get; init; }
    /// <summary>Yes when its story saves something.</summary>
    public Known ChangesData { get; init; }
    /// <summary>False when the code gave no summary.</summary>
    public bool HasDescription { get; init; }
    public string TechnicalName { get; init; } = "";
}

public sealed record EndpointGroup(string Name, IReadOnlyList<EndpointEntry> Entries);

/// <summary>What an endpoint does, from its verb; ordered.</summary>
public enum EndpointAction
{
    View,
    Create,
    Change,
    Remove,
    Page,
    Other,
}

public enum Known
{
    Unknown,
    Yes,
    No,
}

/// <summary>Certain (= Named): read from a line that names it. Inferred: worked out from a message or item type.</summary>
public enum Certainty
{
    Certain,
    Inferred,
    Named = Certain,
}

/// <summary>Why background work starts, in words, e.g. "every 5 minutes".</summary>
public sealed record StartStatement(StartKind Kind, string Text, string TechnicalText);

/// <summary>A link to other work: what a step starts, or who starts a background entry.</summary>
public sealed record WorkLink(string EntryId, string Title, Certainty Certainty);
