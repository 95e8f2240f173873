using CodeConstellation.Core.Editors;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Core.Storage;

/// <summary>The reader's preferences.</summary>
public sealed record AppSettings
{
    public bool Use3D { get; init; }
    public EditorKind? Editor { get; init; }
    public bool ShowTechnicalDetails { get; init; }
    public bool SampleNoteDismissed { get; init; }
    public ViewKind? LastMap { get; init; }
}

/// <summary>A codebase opened before; Path is the .sln, .slnx or .csproj file.</summary>
public sealed record RecentEntry(string Path, string Name, DateTimeOffset LastOpened, bool Pinned);

public interface ISettingsStore
{
    Task<AppSettings> GetAsync();
    Task SaveAsync(AppSettings settings);
}

/// <summary>Pinned entries first, then the most recently opened.</summary>
public interface IRecentStore
{
    Task<IReadOnlyList<RecentEntry>> GetAsync();
    Task TouchAsync(string path);
    Task SetPinnedAsync(string path, bool pinned);
    Task RemoveAsync(string path);
}

/// <summary>Architecture rules kept per codebase root path; the defaults when none were saved.</summary>
public interface IRuleStore
{
    Task<IReadOnlyList<ArchitectureRule>> GetAsync(string rootPath);
    Task SaveAsync(string rootPath, IReadOnlyList<ArchitectureRule> rules);
    Task ResetAsync(string rootPath);
}
