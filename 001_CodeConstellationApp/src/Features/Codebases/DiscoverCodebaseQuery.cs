using System.Collections.Generic;
using CodeConstellation.Core.Discovery;
using MediatR;

namespace CodeConstellation.App.Features.Codebases;

/// <summary>
/// Yields the codebase candidates for Folder as a read-only list.
/// </summary>
public sealed record DiscoverCodebaseQuery(string Folder) : IRequest<IReadOnlyList<CodebaseCandidate>>;
