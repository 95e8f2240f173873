using CodeConstellation.App.Services;
using MediatR;

namespace CodeConstellation.App.Features.Preferences;

/// <summary>Reads the saved reader choices.</summary>
public sealed record GetReaderPreferencesQuery() : IRequest<ReaderChoices>;

/// <summary>Marks the sample note as read.</summary>
public sealed record DismissSampleNoteCommand() : IRequest;
