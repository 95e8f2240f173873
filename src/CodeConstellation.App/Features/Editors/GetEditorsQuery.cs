namespace CodeConstellation.App.Features.Editors;

using MediatR;

/// <summary>
/// The "open in editor" options.
/// </summary>
public sealed record GetEditorsQuery : IRequest<EditorOptions>;
