using CodeConstellation.App.Services;
using MediatR;

namespace CodeConstellation.App.Features.Share;

/// <summary>Asks where to save the picture, then writes the file. Cancelled gives no path, not an error.</summary>
public sealed class ShareHandlers : IRequestHandler<SavePictureCommand, string?>
{
    private readonly FilePicker _files;

    public ShareHandlers(FilePicker picker) => _files = picker;

    public async Task<string?> Handle(SavePictureCommand request, CancellationToken cancellationToken)
    {
        // The dialog receives only a sanitized suggestion; it never sees the raw on-screen text.
        var path = _files.PickPictureDestination(FileName(request.SuggestedName));
        if (path is null)
        {
            return null;
        }

        // Writing honours the token, so a cancelled save can leave a partly written file at the
        // chosen path.
        await File.WriteAllBytesAsync(path, request.Png, cancellationToken);
        return path;
    }

    // The suggestion comes off screen; only a clean name reaches the save dialog.
    internal static string FileName(string suggested)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trailing dots are trimmed after whitespace, so "  Map. " becomes "Map"; an all-invalid
        // name falls back below.
        var clean = new string(suggested.Where(c => !invalid.Contains(c)).ToArray()).Trim().TrimEnd('.');
        return clean.Length == 0 ? "picture" : clean;
    }
}
