using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// The access levels and named rules gathered from one declaration's attributes. The detectors build this as they read attributes;
/// it becomes <see cref="AccessSetup"/> on the node they write.
/// </summary>
internal sealed class AccessDraft
{
    /// <summary>
    /// Each level stays at its enum default until an attribute sets it.
    /// </summary>
    public AccessLevel Fallback { get; set; }
    public AccessLevel Default { get; set; }
    public AccessLevel AllControllers { get; set; }
    public AccessLevel AllRoutes { get; set; }
    /// <summary>
    /// Rules are keyed by name with ordinal comparison, so a name differing only in case is a
    /// separate rule.
    /// </summary>
    public Dictionary<string, RuleDefinition> Rules { get; } = new(StringComparer.Ordinal);

    /// <summary>The setup this says, or <see langword="null"/> when it says nothing at all.</summary>
    public AccessSetup? ToSetup()
    {
        AccessSetup setup = new()
        {
            Fallback = Fallback,
            Default = Default,
            AllControllers = AllControllers,
            AllRoutes = AllRoutes,
            Rules = Rules.Values.OrderBy(r => r.Name, StringComparer.Ordinal).ToList(),
        };

        // Returning null when nothing was set lets nodes with no access attributes carry no setup
        // at all.
        return setup.IsEmpty() ? null : setup;
    }
}
