/*
 * Request records for reading and setting whether rendering uses 3D.
 */
using MediatR;

namespace CodeConstellation.App.Features.Insights;

public sealed record GetRenderModeQuery : IRequest<bool>;

public sealed record SetRenderModeCommand(bool Use3D) : IRequest;
