using CodeConstellation.Core.Insights;

namespace CodeConstellation.Core.Storage;

/// <summary>
/// Architecture rules per codebase in <c>rules.json</c> of <paramref name="folder"/>, keyed by the codebase's full
/// root path. An unreadable file throws; the callers fall back to the defaults and say so.
/// </summary>
public sealed class JsonRuleStore(string folder) : IRuleStore
{
    private readonly string _path = Path.Combine(folder, "rules.json");

    /// <summary>The rules saved for <paramref name="rootPath"/>, or the defaults when none are.</summary>
    public async Task<IReadOnlyList<ArchitectureRule>> GetAsync(string rootPath) =>
        (await ReadAsync()).TryGetValue(Key(rootPath), out var rules) ? rules : ArchitectureRules.Defaults;

    public async Task SaveAsync(string rootPath, IReadOnlyList<ArchitectureRule> rules)
    {
        var all = await ReadAsync();
        all[Key(rootPath)] = rules.ToList();
        await JsonFile.WriteAsync(_path, all);
    }

    public async Task ResetAsync(string rootPath)
    {
        var all = await ReadAsync();
        if (all.Remove(Key(rootPath)))
            await JsonFile.WriteAsync(_path, all);
    }

    private async Task<SortedDictionary<string, List<ArchitectureRule>>> ReadAsync() =>
        await JsonFile.ReadAsync<SortedDictionary<string, List<ArchitectureRule>>>(_path) is { } all
            ? new(all, StringComparer.Ordinal)
            : new(StringComparer.Ordinal);

    private static string Key(string rootPath) => Path.GetFullPath(rootPath);
}
