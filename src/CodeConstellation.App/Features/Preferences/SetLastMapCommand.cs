using CodeConstellation.Core.Views;
using MediatR;

namespace CodeConstellation.App.Features.Preferences;

/// <summary>
/// Record the map the reader is using, so a later run shows them the same one.
/// </summary>
/// <param name="Map">The map.</param>
public sealed record SetLastMapCommand(ViewKind Map)
    : IRequest;
