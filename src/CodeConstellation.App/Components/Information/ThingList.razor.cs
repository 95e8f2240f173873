using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;

namespace CodeConstellation.App.Components.Information;

/// <summary>
/// The left column of the Things tab: the search box and the matches under it.
/// </summary>
public partial class ThingList
{
    [Parameter] [EditorRequired] public StoredCatalog Catalog { get; set; } = StoredCatalog.Empty;

    [Parameter] public string Search { get; set; } = "";

    [Parameter] public string? SelectedId { get; set; }

    [Parameter] public string? PartKey { get; set; }

    [Parameter] public bool UnnamedSelected { get; set; }

    [Parameter] public bool Technical { get; set; }

    [Parameter] public EventCallback<string> OnSearch { get; set; }

    [Parameter] public EventCallback<StoredHit> OnSelect { get; set; }

    [Parameter] public EventCallback OnUnnamed { get; set; }

    /// <summary>
    /// This runs on every parameter set, so both lists always follow the current Search.
    /// </summary>
    protected override void OnParametersSet()
    {
        var hits = StoredCatalog.Search(Catalog, Search);
        _things = [.. hits.Where(h => h.Part is null).Select(h => h.Thing)];
        // Detail matches are capped at 40, while whole things are never capped.
        _parts = [.. hits.Where(h => h.Part is not null).Take(40)];
    }

    private List<StoredThing> _things = [];

    private List<StoredHit> _parts = [];

    private static string Count(int endpoints) =>
        endpoints == 1 ? "1 endpoint" : $"{endpoints} endpoints";

    /// <summary>What an endpoint can do with a thing, background calls included.</summary>
    /// <remarks>
    /// A cleaner runs no one's clicks, so a surface that counts only the clicks called a
    /// thing's nightly writer "no one changes it" and the thing sat unguarded.
    /// </remarks>
    private static string Background(StoredThing thing)
    {
        var changed = thing.ChangedByBackground;
        var read = thing.ReadByBackground;

        // Arm order matters: a read-only mix must be caught before (_, 0). The markup calls this
        // only when the sum is above zero, so (0, 0) never gets here. With changed 2 and read 1,
        // the last arm ends "2 can change it, 1 only reads it".
        return (changed, read) switch
        {
            (0, not 0) => $"{StartWords.Count(read)} only {(read == 1 ? "reads" : "read")} it",
            (_, 0) => $"{StartWords.Count(changed)} can change it",
            _ => $"{StartWords.Count(changed + read)}: {changed} can change it, {read} only {(read == 1 ? "reads" : "read")} it",
        };
    }
}
