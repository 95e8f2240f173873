namespace CodeConstellation.Core.Endpoints;

/// <summary>Why a piece of background work runs. Also holds further triggers on the same method.</summary>
public sealed record StartSpec(StartKind Kind)
{
    public ScheduleSpec? Schedule { get; init; }
    /// <summary>"T:" id of an in-source message or queue item type.</summary>
    public string? MessageTypeId { get; init; }
    /// <summary>A topic or type name when the type is not in source.</summary>
    public string? MessageText { get; init; }
    public IReadOnlyList<StartSpec> Also { get; init; } = [];

    /// <summary>This start (without its Also) and every Also start, so value equality holds per item.</summary>
    public IEnumerable<StartSpec> Flatten() => Also.Count == 0 ? [this] : [this with { Also = [] }, .. Also.SelectMany(a => a.Flatten())];
}

public enum StartKind
{
    Host,
    Process,
    Trigger,
    Message,
    Queued,
    Other,
}

/// <summary>Expression is a cron string, an XML duration such as "PT1M30S", or "".</summary>
public sealed record ScheduleSpec(ScheduleForm Form, string Expression);

public enum ScheduleForm
{
    Unknown,
    Trigger,
    Cron,
    Interval,
}
