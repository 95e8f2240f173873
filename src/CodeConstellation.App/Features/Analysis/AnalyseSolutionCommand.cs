/*
 * MediatR request to analyse the solution at a path, with optional progress reporting.
 */
using System;
using CodeConstellation.Core.Analysis;
using MediatR;

namespace CodeConstellation.App.Features.Analysis;

public sealed record AnalyseSolutionCommand(string Path, IProgress<AnalysisProgress>? Progress) : IRequest<AnalysisResult>;
