using MediatR;

namespace CodeConstellation.App.Features.Share;

/// <summary>
/// Write one rendered picture of the loaded codebase to disk and return the
/// saved file's path.
/// </summary>
/// <param name="Png">The picture, as PNG bytes.</param>
/// <param name="SuggestedName">A file name to start from.</param>
public sealed record SavePictureCommand(
    byte[] Png,
    string SuggestedName)
    : IRequest<string>;
