using CodeConstellation.App.Features.Share;
using Microsoft.JSInterop;

namespace CodeConstellation.App.Components.Share;

public partial class PictureShare
{
    /// <summary>
    /// Draws the sheet off screen, asks first when the picture would be very large, then saves it
    /// through the save dialog or copies it to the clipboard.
    /// </summary>
    private async Task MakeAsync(bool save, bool confirmed)
    {
        if (_busy) return;
        _ask = null;
        _busy = _drawing = true;
        try
        {
            // The sheet's reference is set during the render that places it.
            _rendered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            StateHasChanged();
            await _rendered.Task;

            if (!confirmed)
            {
                var size = await Share.SizeAsync(_sheet.Element);
                if (size.Width > LargeSide || size.Height > LargeSide)
                {
                    _ask = (save, size);
                    return;
                }
            }

            if (save)
            {
                var picture = await Share.RenderAsync(_sheet.Element);
                // No path means the dialog was cancelled, which needs no word.
                if (await Mediator.Send(new SavePictureCommand(picture.Png, Title)) is { } path)
                    await OnNotice.InvokeAsync("Saved to " + path);
            }
            else
            {
                var copied = await Share.CopyAsync(_sheet.Element);
                if (copied.Copied) await OnNotice.InvokeAsync("Copied as a picture.");
                else await OnProblem.InvokeAsync(copied.Error ?? "The picture could not be copied.");
            }
        }
        catch (JSException ex)
        {
            await OnProblem.InvokeAsync("The picture could not be made: " + ex.Message);
        }
        catch (IOException ex)
        {
            await OnProblem.InvokeAsync("The picture could not be saved: " + ex.Message);
        }
        finally
        {
            _busy = _drawing = false;
            StateHasChanged();
        }
    }
}
