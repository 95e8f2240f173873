using CodeConstellation.App.Features.Analysis;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CodeConstellation.App.Services;

/// <summary>
/// Measures, draws and copies the share picture. Rasterizing and the clipboard are done by the JavaScript module;
/// everything else about the picture lives in the component.
/// </summary>
public sealed class ShareInterop(IJSRuntime js) : IAsyncDisposable
{
    /// <summary>
    /// A separate reference from the graph surface's, so disposing one service does not pull the
    /// module out from under the other.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>The size the picture would be, without drawing it — the live preview's own frame.</summary>
    public async Task<PictureSize> SizeAsync(ElementReference sheet)
    {
        IJSObjectReference module = await ModuleAsync();
        // Only measures; nothing is rasterized, so this is cheap enough for a live preview.
        return await module.InvokeAsync<PictureSize>("pictureSize", sheet);
    }

    /// <summary>Draws the picture at full resolution and hands it back as a file.</summary>
    public async Task<Picture> RenderAsync(ElementReference sheet)
    {
        IJSObjectReference module = await ModuleAsync();
        return await module.InvokeAsync<Picture>("renderPicture", sheet);
    }

    /// <summary>Puts the picture on the clipboard, in the form the clipboard wants rather than in C#'s guess at it.</summary>
    public async Task<CopyResult> CopyAsync(ElementReference sheet)
    {
        IJSObjectReference module = await ModuleAsync();
        return await module.InvokeAsync<CopyResult>("copyPicture", sheet);
    }

    /// <summary>
    /// The scale that fits <paramref name="picture"/> into <paramref name="frame"/>, up to <paramref name="max"/>.
    /// Measured, not computed: a CSS `transform: scale()` does not scale the element's own layout box, so the
    /// picture's size alone does not say how it fits.
    /// </summary>
    public async Task<double> FitAsync(ElementReference picture, ElementReference frame, double max)
    {
        IJSObjectReference module = await ModuleAsync();
        // The returned scale never exceeds max, so a small picture is not blown up past it.
        return await module.InvokeAsync<double>("fitScale", picture, frame, max);
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            await _module.DisposeAsync();
            // Cleared so a repeated dispose does nothing.
            _module = null;
        }
    }

    // The same module the graph surface imports.
    private async ValueTask<IJSObjectReference> ModuleAsync() =>
        _module ??= await js.InvokeAsync<IJSObjectReference>("import", "./js/graph/graph.js");
}
