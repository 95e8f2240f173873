/*
 * Lists detected editors, saves a preferred editor kind in settings, and opens a source file at a
 * line in the chosen editor. Opening reuses the list query, then returns a message text when no
 * editor or no file is found, otherwise the launcher's result.
 */
using CodeConstellation.App.Services;
using CodeConstellation.Core.Storage;
using MediatR;

namespace CodeConstellation.App.Features.Editors;

public sealed class EditorHandlers :
    IRequestHandler<GetEditorsQuery, EditorOptions>,
    IRequestHandler<SetEditorCommand>,
    IRequestHandler<OpenInEditorCommand, string?>
{
    private readonly EditorLauncher _launcher;
    private readonly ISettingsStore _settings;

    public EditorHandlers(EditorLauncher launcher, ISettingsStore settings)
    {
        _launcher = launcher;
        _settings = settings;
    }

    public async Task<EditorOptions> Handle(GetEditorsQuery request, CancellationToken cancellationToken)
    {
        // Task.Run moves detection off the calling thread; the token only prevents it from
        // starting.
        var available = await Task.Run(_launcher.Detect, cancellationToken);
        var settings = await _settings.GetAsync();
        var preferred = settings.Editor;
        // With a saved preference that was not detected, this falls back to the first detected
        // editor, and to null when none are detected.
        var selected = available.FirstOrDefault(e => e.Kind == preferred) ?? available.FirstOrDefault();
        return new EditorOptions(available, selected);
    }

    public async Task Handle(SetEditorCommand request, CancellationToken cancellationToken)
    {
        // The with expression keeps every other saved setting and changes only Editor.
        var settings = await _settings.GetAsync() with { Editor = request.Kind };
        await _settings.SaveAsync(settings);
    }

    public async Task<string?> Handle(OpenInEditorCommand request, CancellationToken cancellationToken)
    {
        // Detection and settings are read again on each open.
        var options = await Handle(new GetEditorsQuery(), cancellationToken);
        if (options.Selected is null)
            return "No supported editor was found (VS Code, Rider or Visual Studio).";

        if (!File.Exists(request.FilePath))
            return "The source file is no longer available.";

        return _launcher.Launch(options.Selected, request.FilePath, request.Line);
    }
}
