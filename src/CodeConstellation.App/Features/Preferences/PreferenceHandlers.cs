/*
 * Handles reader preference requests by fetching the current AppSettings from the store on every
 * call, with nothing cached between calls. The query copies three settings fields into a
 * ReaderChoices record. Each command builds a copy with one property changed through a with
 * expression and saves that copy.
 */
using CodeConstellation.Core.Storage;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace CodeConstellation.App.Features.Preferences;

// Preferences pass through the settings store; each write is a read-modify-save
// so other settings are preserved.
public sealed class PreferenceHandlers :
    IRequestHandler<GetReaderPreferencesQuery, ReaderChoices>,
    IRequestHandler<SetTechnicalModeCommand>,
    IRequestHandler<DismissSampleNoteCommand>,
    IRequestHandler<SetLastMapCommand>
{
    private ISettingsStore settings;

    public PreferenceHandlers(ISettingsStore settings) => this.settings = settings;

    public async Task<ReaderChoices> Handle(GetReaderPreferencesQuery request, CancellationToken cancellationToken)
    {
        AppSettings current = await settings.GetAsync();
        return new ReaderChoices(current.ShowTechnicalDetails, current.SampleNoteDismissed, current.LastMap);
    }

    public async Task Handle(SetTechnicalModeCommand request, CancellationToken cancellationToken)
    {
        AppSettings current = await settings.GetAsync();
        await settings.SaveAsync(current with { ShowTechnicalDetails = request.Show });
    }

    public async Task Handle(DismissSampleNoteCommand request, CancellationToken cancellationToken)
    {
        AppSettings current = await settings.GetAsync();
        // The command carries no value, so this handler only sets the flag to true and never
        // clears it.
        await settings.SaveAsync(current with { SampleNoteDismissed = true });
    }

    public async Task Handle(SetLastMapCommand request, CancellationToken cancellationToken)
    {
        // Layers3D and Galaxy maps are never remembered: the handler returns before reading or
        // writing settings, so LastMap keeps its previous value.
        if (request.Map == CodeConstellation.Core.Views.ViewKind.Layers3D
            || request.Map == CodeConstellation.Core.Views.ViewKind.Galaxy)
            return;

        AppSettings current = await settings.GetAsync();
        await settings.SaveAsync(current with { LastMap = request.Map });
    }
}
