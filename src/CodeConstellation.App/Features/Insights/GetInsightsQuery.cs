/*
 * Request and command records that carry a code graph with architecture rules to an insight
 * report, or a root path for loading, saving and resetting that path's rules.
 */
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;
using MediatR;
using System.Collections.Generic;

namespace CodeConstellation.App.Features.Insights;

public sealed record GetInsightsQuery(CodeGraph Graph, IReadOnlyList<ArchitectureRule> Rules)
    : IRequest<InsightReport>;

/// <summary>
/// A nullable Error lets a rule load return a message beside its rule list.
/// </summary>
public sealed record RuleSet(IReadOnlyList<ArchitectureRule> Rules, string? Error);

public sealed record GetRulesQuery(string RootPath) : IRequest<RuleSet>;

public sealed record SaveRulesCommand(string RootPath, IReadOnlyList<ArchitectureRule> Rules)
    : IRequest<string>;

public sealed record ResetRulesCommand(string RootPath) : IRequest<IReadOnlyList<ArchitectureRule>>;
