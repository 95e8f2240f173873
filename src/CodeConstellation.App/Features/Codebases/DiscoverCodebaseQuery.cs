/*
 * MediatR query and handler that list codebase candidates found in a folder by passing it to the
 * injected discovery service.
 */
using System.Collections.Generic;
using CodeConstellation.Core.Discovery;
using MediatR;

namespace CodeConstellation.App.Features.Codebases;

public sealed record DiscoverCodebaseQuery(string Folder) : IRequest<IReadOnlyList<CodebaseCandidate>>;

public sealed class DiscoverCodebaseHandler : IRequestHandler<DiscoverCodebaseQuery, IReadOnlyList<CodebaseCandidate>>
{
    private readonly ICodebaseDiscovery _discovery;

    public DiscoverCodebaseHandler(ICodebaseDiscovery discovery) =>
        _discovery = discovery;

    /// <summary>
    /// Discover returns its result synchronously, so Task.Run moves it onto the thread pool; the
    /// token only stops a run that has not yet started.
    /// </summary>
    public Task<IReadOnlyList<CodebaseCandidate>> Handle(DiscoverCodebaseQuery request, CancellationToken cancellationToken) =>
        Task.Run(() => _discovery.Discover(request.Folder), cancellationToken);
}
