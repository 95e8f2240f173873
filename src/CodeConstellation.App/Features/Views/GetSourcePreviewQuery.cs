using CodeConstellation.Core.Source;
using MediatR;

namespace CodeConstellation.App.Features.Views;

/// <summary>
/// Return a read-only source preview of a line range of one file.
/// </summary>
/// <param name="FilePath">The source file's path, as the graph holds it.</param>
/// <param name="StartLine">The first line to include, 1-based.</param>
/// <param name="EndLine">The last line to include, 1-based.</param>
public sealed record GetSourcePreviewQuery(
    string FilePath,
    int StartLine,
    int EndLine)
    : IRequest<SourcePreview>;
