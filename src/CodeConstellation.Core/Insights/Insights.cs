namespace CodeConstellation.Core.Insights;

/// <summary>"From must not use To"; each side is a layer name or a name pattern such as *.Persistence.</summary>
public sealed record ArchitectureRule(string From, string To);

/// <summary>The insight an overlay shows. The short names are the same values.</summary>
public enum InsightKind
{
    None,
    Cycles,
    RuleViolations,
    Hotspots,
    DeadCode,
    Violations = RuleViolations,
    Rules = RuleViolations,
    Density = Hotspots,
}

/// <summary>What sizes a hotspot. Centrality and Fanout are the same values as FanIn and FanOut.</summary>
public enum HotspotMetric
{
    FanIn,
    FanOut,
    Lines,
    Complexity,
    Centrality = FanIn,
    Fanout = FanOut,
}

/// <summary>What the insight analysis found. Metrics are by node id (including "N:" namespace ids).</summary>
public sealed record InsightReport(
    IReadOnlyList<DependencyCycle> Cycles,
    IReadOnlyList<RuleViolation> Violations,
    IReadOnlyDictionary<string, NodeMetrics> Metrics,
    IReadOnlyList<DeadCodeCandidate> DeadCode,
    IReadOnlyList<ArchitectureRule> UnmatchedRules)
{
    public static InsightReport Empty { get; } = new([], [], new Dictionary<string, NodeMetrics>(), [], []);
}

public enum CycleLevel
{
    Type,
    Namespace,
}

/// <summary>Node ids that depend on each other in a loop.</summary>
public sealed record DependencyCycle(CycleLevel Level, IReadOnlyList<string> Members);

/// <summary>SourceId uses TargetId although <see cref="Rule"/> forbids it.</summary>
public sealed record RuleViolation(ArchitectureRule Rule, string SourceId, string TargetId);

/// <summary>Figures for one node; FanIn and FanOut count distinct dependants and dependencies.</summary>
public sealed record NodeMetrics(int Lines, int FanIn, int FanOut, int Complexity)
{
    public int this[HotspotMetric metric] => metric switch
    {
        HotspotMetric.FanIn => FanIn,
        HotspotMetric.FanOut => FanOut,
        HotspotMetric.Lines => Lines,
        _ => Complexity,
    };
}

/// <summary>Certain: nothing refers to it and nothing outside could. Possible: public, or found by convention.</summary>
public enum DeadCodeConfidence
{
    Certain,
    Possible,
    Private = Certain,
}

public sealed record DeadCodeCandidate(string Id, DeadCodeConfidence Confidence);
