using System.Text.Json;

namespace CodeConstellation.Core.Storage;

/// <summary>The codebases opened before, in <c>recents.json</c> of <paramref name="folder"/>, keyed by their exact path.</summary>
public sealed class JsonRecentStore(string folder) : IRecentStore
{
    private readonly string _path = Path.Combine(folder, "recents.json");

    /// <summary>Pinned entries first, then the most recently opened.</summary>
    public async Task<IReadOnlyList<RecentEntry>> GetAsync() =>
        (await ReadAsync()).OrderByDescending(e => e.Pinned).ThenByDescending(e => e.LastOpened).ToList();

    /// <summary>Marks <paramref name="path"/> as opened now, adding it when it is new and keeping its pin.</summary>
    public async Task TouchAsync(string path)
    {
        var entries = await ReadAsync();
        int at = entries.FindIndex(e => e.Path == path);
        var now = DateTimeOffset.Now;
        if (at >= 0)
            entries[at] = entries[at] with { LastOpened = now };
        else
            entries.Add(new RecentEntry(path, Path.GetFileNameWithoutExtension(path), now, false));
        await JsonFile.WriteAsync(_path, entries);
    }

    public async Task SetPinnedAsync(string path, bool pinned)
    {
        var entries = await ReadAsync();
        int at = entries.FindIndex(e => e.Path == path);
        if (at < 0)
            return;
        entries[at] = entries[at] with { Pinned = pinned };
        await JsonFile.WriteAsync(_path, entries);
    }

    public async Task RemoveAsync(string path)
    {
        var entries = await ReadAsync();
        if (entries.RemoveAll(e => e.Path == path) > 0)
            await JsonFile.WriteAsync(_path, entries);
    }

    // An unparsable file reads as an empty list: opening a codebase touches it and no caller catches.
    private async Task<List<RecentEntry>> ReadAsync()
    {
        try
        {
            return await JsonFile.ReadAsync<List<RecentEntry>>(_path) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
