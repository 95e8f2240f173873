namespace CodeConstellation.App.Services;

/// <summary>
/// Finds the bundled sample solution so a first launch has something to show: walk up from the running assembly
/// until a directory holds `samples/SampleShop/SampleShop.sln`. Null in a released build, which ships without this
/// source tree.
/// </summary>
public static class SampleLocator
{
    /// <summary>The path to the bundled .sln, or null when no ancestor of the running assembly has one.</summary>
    public static string? FindSampleSolution()
    {
        // Walks every ancestor up to the filesystem root, where Parent is null; the nearest match
        // wins.
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "samples", "SampleShop", "SampleShop.sln");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // No ancestor held the sample, which the caller treats as nothing to open.
        return null;
    }
}
