/*
 * MediatR command carrying the path of a recent entry to remove.
 */
using MediatR;

namespace CodeConstellation.App.Features.Codebases;

public sealed record RemoveRecentCommand(string Path) : IRequest;
