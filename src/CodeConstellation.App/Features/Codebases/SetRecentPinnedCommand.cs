/*
 * MediatR command to set or clear the pinned flag of a recent path.
 */
using MediatR;

namespace CodeConstellation.App.Features.Codebases;

public sealed record SetRecentPinnedCommand(string Path, bool Pinned) : IRequest;
