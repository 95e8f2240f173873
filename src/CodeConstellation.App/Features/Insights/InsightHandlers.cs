/*
 * Serves the insight requests sent through MediatR: analysis runs on a thread-pool task, while the
 * rule and render-mode requests go through the rule and settings stores. Rule reads and saves
 * catch any exception and turn it into a message for the caller, so a storage failure arrives as
 * text rather than as a thrown error.
 */
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Storage;
using MediatR;

namespace CodeConstellation.App.Features.Insights;

/// <summary>Handles the architectural-insight use cases.</summary>
public sealed class InsightHandlers(IRuleStore rules, ISettingsStore settings)
    : IRequestHandler<GetInsightsQuery, InsightReport>,
      IRequestHandler<GetRulesQuery, RuleSet>,
      IRequestHandler<SaveRulesCommand, string?>,
      IRequestHandler<ResetRulesCommand, IReadOnlyList<ArchitectureRule>>,
      IRequestHandler<GetRenderModeQuery, bool>,
      IRequestHandler<SetRenderModeCommand>
{
    private readonly IRuleStore _rules = rules;
    private readonly ISettingsStore _settings = settings;

    /// <summary>
    /// Task.Run moves the analysis off the calling thread; the token only prevents the start if it
    /// is already cancelled and does not stop a running analysis.
    /// </summary>
    public Task<InsightReport> Handle(GetInsightsQuery request, CancellationToken cancellationToken) =>
        Task.Run(() => InsightAnalyzer.Analyse(request.Graph, request.Rules), cancellationToken);

    public async Task<RuleSet> Handle(GetRulesQuery request, CancellationToken cancellationToken)
    {
        try
        {
            // A null message marks a successful read.
            return new RuleSet(await _rules.GetAsync(request.RootPath), null);
        }
        catch (Exception e)
        {
            return new RuleSet(
                ArchitectureRules.Defaults,
                "The saved architecture rules could not be read; the defaults are in use. " + e.Message);
        }
    }

    public async Task<string?> Handle(SaveRulesCommand request, CancellationToken cancellationToken)
    {
        try
        {
            await _rules.SaveAsync(request.RootPath, request.Rules);
            return null;
        }
        catch (Exception e)
        {
            // A non-null result tells the caller the save failed, while null above means it
            // succeeded.
            return "The rules apply for now but could not be saved: " + e.Message;
        }
    }

    public async Task<IReadOnlyList<ArchitectureRule>> Handle(
        ResetRulesCommand request,
        CancellationToken cancellationToken)
    {
        try
        {
            await _rules.ResetAsync(request.RootPath);
        }
        catch (Exception)
        {
            // A removal that fails simply leaves the previous rules on disk; the caller applies the
            // defaults for this session.
        }

        // The defaults are returned whether or not the removal succeeded.
        return ArchitectureRules.Defaults;
    }

    public async Task<bool> Handle(GetRenderModeQuery request, CancellationToken cancellationToken)
    {
        var app = await _settings.GetAsync();

        return app.Use3D;
    }

    public async Task Handle(SetRenderModeCommand request, CancellationToken cancellationToken)
    {
        var app = await _settings.GetAsync();
        // The whole settings record is read and written back with only Use3D changed, so the other
        // settings are kept.
        await _settings.SaveAsync(app with { Use3D = request.Use3D });
    }
}
