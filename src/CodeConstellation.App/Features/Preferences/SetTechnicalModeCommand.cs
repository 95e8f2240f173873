using MediatR;

namespace CodeConstellation.App.Features.Preferences;

/// <summary>
/// The reader's choices, in one read.
/// </summary>
/// <param name="Technical">Whether Technical mode is on.</param>
/// <param name="SampleNoteDismissed">Whether the reader has put the sample note away.</param>
/// <param name="LastMap">The map the reader was last using, if any has been chosen.</param>
public sealed record ReaderChoices(
    bool Technical,
    bool SampleNoteDismissed,
    Core.Views.ViewKind? LastMap);

/// <summary>
/// Turn Technical mode on or off.
/// </summary>
/// <param name="Show">Whether Technical mode is on.</param>
public sealed record SetTechnicalModeCommand(bool Show)
    : IRequest;
