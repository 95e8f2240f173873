/*
 * MediatR request with a file path and line, answered with a string.
 */
using MediatR;

namespace CodeConstellation.App.Features.Editors;

public sealed record OpenInEditorCommand(string FilePath, int Line) : IRequest<string>;
