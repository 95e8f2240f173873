using CodeConstellation.App.Features.Analysis;
using CodeConstellation.App.State;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CodeConstellation.App.Services;

/// <summary>
/// The JavaScript module that owns the rendered graph: render, select, focus, fit, zoom. It receives the projected
/// display positions, so the layout is computed once, in C#, and the layers cannot drift apart. Single-click and
/// double-click are reported back as distinct postbacks because they mean different things.
/// </summary>
public sealed class GraphInterop(IJSRuntime js) : IAsyncDisposable
{
    /// <summary>
    /// Imported lazily on first use and then reused by every call; null again only after
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// Mounts the layout into <paramref name="container"/>. The caller wires <paramref name="callbacks"/>. Returns the
    /// renderer name so the surface can say what it is showing — the 2D fallback is indistinguishable by default.
    /// </summary>
    public async Task<MountResult> MountAsync<T>(
        ElementReference container, GraphPayload payload, DotNetObjectReference<T> callbacks, bool use3D)
        where T : class
    {
        // Any call, mount included, imports the module first, so the methods can be called in any
        // order.
        IJSObjectReference module = await ModuleAsync();
        // The 3D flag travels as the string "3d" or "2d"; the module, not C#, decides what it
        // actually draws and reports it back.
        return await module.InvokeAsync<MountResult>("mount", container, payload, callbacks, use3D ? "3d" : "2d");
    }

    /// <summary>Selects <paramref name="index"/>, or clears the selection when it is null — Escape pressed on air.</summary>
    public async Task SelectAsync(int? index)
    {
        IJSObjectReference module = await ModuleAsync();
        await module.InvokeVoidAsync("select", index);
    }

    /// <summary>Brings a node to the center and selects it.</summary>
    public async Task FocusAsync(int index)
    {
        IJSObjectReference module = await ModuleAsync();
        await module.InvokeVoidAsync("focus", index);
    }

    /// <summary>Fits the whole picture in view.</summary>
    public async Task FitAsync()
    {
        IJSObjectReference module = await ModuleAsync();
        await module.InvokeVoidAsync("fit");
    }

    /// <summary>Zooms to <paramref name="factor"/> of the current scale, about the middle.</summary>
    public async Task ZoomByAsync(double factor)
    {
        IJSObjectReference module = await ModuleAsync();
        await module.InvokeVoidAsync("zoomBy", factor);
    }

    /// <summary>Tells the surface its space changed, so it can fit the picture into it again.</summary>
    public async Task ResizedAsync()
    {
        IJSObjectReference module = await ModuleAsync();
        await module.InvokeVoidAsync("resized");
    }

    /// <summary>
    /// Hands the renderer the analysis shortcuts to listen for, so `/`, `g`, `w` and the rest are reported here. The
    /// surface has the focus; keeping them there lets the page tell one that is typing from one that is not. Stays
    /// registered until the graph is unmounted.
    /// </summary>
    public async Task RegisterShortcutsAsync<T>(DotNetObjectReference<T> callbacks) where T : class
    {
        IJSObjectReference module = await ModuleAsync();
        await module.InvokeVoidAsync("registerShortcuts", callbacks);
    }

    /// <summary>
    /// Releases what <see cref="MountAsync{T}"/> created in the JavaScript realm, so a repository switch does not
    /// leave the previous graph's DOM and listeners behind. The imported module itself is kept.
    /// </summary>
    public async Task ClearAsync()
    {
        // Never imports the module just to clear it: if nothing was ever mounted there is nothing
        // in the JavaScript realm to release.
        if (_module is not null)
        {
            await _module.InvokeVoidAsync("dispose");
        }
    }

    /// <summary>Unregisters the shortcuts and clears whatever was rendered.</summary>
    public async Task UnmountAsync()
    {
        if (_module is not null)
        {
            // Shortcuts are unregistered before the surface is disposed, so no key press is
            // reported for a graph that is already gone.
            await _module.InvokeVoidAsync("unregisterShortcuts");
            await _module.InvokeVoidAsync("dispose");
        }
    }

    /// <summary>
    /// Only the module reference is released here; callers wanting the DOM and listeners gone call
    /// UnmountAsync first.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            await _module.DisposeAsync();
            // Cleared so a second dispose is a no-op rather than disposing the same reference
            // twice.
            _module = null;
        }
    }

    /// <summary>
    /// The import runs once per instance; two calls racing before the first await completes can
    /// each import, and the later assignment wins.
    /// </summary>
    private async ValueTask<IJSObjectReference> ModuleAsync() =>
        _module ??= await js.InvokeAsync<IJSObjectReference>("import", "./js/graph/graph.js");
}
