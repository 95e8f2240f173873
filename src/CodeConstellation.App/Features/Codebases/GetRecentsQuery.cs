/*
 * Serves the recent-codebases list and its pin and remove edits through MediatR, with one handler
 * answering a query and two commands against a shared IRecentStore. The query reads stored entries
 * and pairs each with whether its path exists; the commands pass the path straight to the store.
 */
using CodeConstellation.Core.Storage;
using MediatR;

namespace CodeConstellation.App.Features.Codebases;

public sealed record GetRecentsQuery : IRequest<IReadOnlyList<RecentItem>>;

public sealed class RecentsHandler :
    IRequestHandler<GetRecentsQuery, IReadOnlyList<RecentItem>>,
    IRequestHandler<SetRecentPinnedCommand>,
    IRequestHandler<RemoveRecentCommand>
{
    private readonly IRecentStore _store;

    public RecentsHandler(IRecentStore store) =>
        _store = store;

    public async Task<IReadOnlyList<RecentItem>> Handle(GetRecentsQuery request, CancellationToken cancellationToken)
    {
        var recents = await _store.GetAsync();
        // Existence is checked for every entry on each query, and nothing is filtered, so a
        // deleted codebase stays in the list with a false flag.
        return recents.Select(e => new RecentItem(e, File.Exists(e.Path))).ToList();
    }

    public Task Handle(SetRecentPinnedCommand request, CancellationToken cancellationToken) =>
        _store.SetPinnedAsync(request.Path, request.Pinned);

    public Task Handle(RemoveRecentCommand request, CancellationToken cancellationToken) =>
        _store.RemoveAsync(request.Path);
}
