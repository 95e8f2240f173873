namespace CodeConstellation.Analysis.Detectors;

/// <summary>The registered detectors: every non-abstract implementation in the assembly, instantiated once.</summary>
internal static class EdgeDetectors
{
    /// <summary>
    /// Types are ordered by name so detectors always run in the same order; each needs a
    /// parameterless constructor, which may be non-public.
    /// </summary>
    public static IReadOnlyList<IEdgeDetector> All { get; } = typeof(IEdgeDetector).Assembly.GetTypes()
        .Where(t => t is { IsAbstract: false, IsInterface: false } && typeof(IEdgeDetector).IsAssignableFrom(t))
        .OrderBy(t => t.Name, StringComparer.Ordinal)
        .Select(t => (IEdgeDetector)Activator.CreateInstance(t, nonPublic: true)!)
        .ToList();
}
