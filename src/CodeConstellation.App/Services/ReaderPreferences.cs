using CodeConstellation.App.Features.Preferences;
using CodeConstellation.Core.Views;
using MediatR;

namespace CodeConstellation.App.Services;

/// <summary>The reader's saved choices for this tab: each change shows at once and is then stored.</summary>
public sealed class ReaderPreferences(IMediator mediator)
{
    /// <summary>Whether technical names are shown beside the plain words.</summary>
    public bool Technical { get; private set; }

    public bool SampleNoteDismissed { get; private set; }

    /// <summary>The map to resume on.</summary>
    public ViewKind? LastMap { get; private set; }

    public event Action? Changed;

    public async Task LoadAsync()
    {
        var choices = await mediator.Send(new GetReaderPreferencesQuery());
        (Technical, SampleNoteDismissed, LastMap) = (choices.Technical, choices.SampleNoteDismissed, choices.LastMap);
        Changed?.Invoke();
    }

    public async Task SetTechnicalAsync(bool on)
    {
        Technical = on;
        Changed?.Invoke();
        await mediator.Send(new SetTechnicalModeCommand(on));
    }

    public async Task DismissSampleNoteAsync()
    {
        SampleNoteDismissed = true;
        Changed?.Invoke();
        await mediator.Send(new DismissSampleNoteCommand());
    }

    /// <summary>
    /// Remembers the map; called on every move, so an unchanged map is not stored again. The 3D maps are never
    /// remembered, nor Focus and Path between: their anchors are not kept, and without them they would resume empty.
    /// </summary>
    public async Task SetLastMapAsync(ViewKind kind)
    {
        if (kind == LastMap || kind is ViewKind.Layers3D or ViewKind.Galaxy or ViewKind.Focus or ViewKind.PathBetween)
            return;
        LastMap = kind;
        await mediator.Send(new SetLastMapCommand(kind));
    }
}
