using CodeConstellation.Core.Editors;
using CodeConstellation.Core.Storage;
using MediatR;

namespace CodeConstellation.App.Features.Editors;

/// <summary>The resolved editor state the settings page and the toolbar act on.</summary>
/// <param name="Available">Every editor found on this machine, for the selector.</param>
/// <param name="Selected">The editor to use after the resolution performed on launch.</param>
public sealed record EditorOptions(IReadOnlyList<EditorInfo> Available, EditorInfo? Selected);

/// <summary>Saves the editor the user chose.</summary>
/// <param name="Kind">The chosen editor.</param>
public sealed record SetEditorCommand(EditorKind Kind) : IRequest;
