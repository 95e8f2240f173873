using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using MediatR;

namespace CodeConstellation.App.Commands;

/// <summary>The part of <paramref name="Graph"/> one map shows.</summary>
public sealed record GetGraphSliceQuery(CodeGraph Graph, ViewRequest Request) : IRequest<GraphSlice>;
