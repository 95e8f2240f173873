/*
 * Turns the analysis progress in the shared component state into the view's stage labels, a
 * summary of what was found, and a progress fraction that advances by stage and, during the
 * per-project stages, by project.
 */
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;

namespace CodeConstellation.App.Components;

/// <summary>Reading the solution.</summary>
public partial class AnalysisProgressView : Shared.StateComponent
{
    /// <summary>
    /// Stages in display order, each paired with the label shown for it.
    /// </summary>
    private static readonly (AnalysisStage Stage, string Name)[] Stages =
    [
        (AnalysisStage.TakingStock, "Checking what was read before"),
        (AnalysisStage.FindingTools, "Finding the tools"),
        (AnalysisStage.Preparing, "Fetching what the code depends on"),
        (AnalysisStage.Opening, "Opening the code"),
        (AnalysisStage.Working, "Making sense of each part"),
        (AnalysisStage.Understanding, "Reading each part"),
        (AnalysisStage.Tracing, "Putting it together"),
        (AnalysisStage.WritingStories, "Working out the stories")
    ];

    /// <summary>
    /// Before any progress has arrived, the first stage counts as current.
    /// </summary>
    private AnalysisStage Current => State.Progress?.Stage ?? AnalysisStage.TakingStock;

    private string Found
    {
        get
        {
            var progress = State.Progress;
            if (progress is null)
            {
                return "";
            }

            // A stored-information count takes precedence over the "so far" wording, even when the
            // endpoint counts are zero.
            if (progress.ThingsFound is { } things)
            {
                return Does(progress) + " · " + Count(things, "kind", "kinds") + " of stored information";
            }

            // When nothing has been found yet, no text is shown rather than "0 endpoints".
            if (progress.EndpointsFound == 0 && progress.BackgroundFound == 0)
            {
                return "";
            }

            // The stages are compared by enum value, so from Tracing onward the counts are shown
            // without "so far".
            return progress.Stage >= AnalysisStage.Tracing ? Does(progress) : Does(progress) + " so far";
        }
    }

    /// <summary>
    /// The background count is appended only when it is non-zero.
    /// </summary>
    private static string Does(AnalysisProgress progress) =>
        progress.BackgroundFound is 0
            ? Count(progress.EndpointsFound, "endpoint", "endpoints")
            : Count(progress.EndpointsFound, "endpoint", "endpoints") + " · " + StartWords.Count(progress.BackgroundFound);

    private double Fraction
    {
        get
        {
            var progress = State.Progress;
            // Working covers the first half of a project and Understanding the second. With
            // project index 2 of 4, Working gives 0.5 + 0.38 × 1/4 = 0.595 and Understanding gives
            // 0.5 + 0.38 × 1.5/4 = 0.6425. Without a project count, the bar holds at 0.5.
            return progress?.Stage switch
            {
                null => 0.03,
                AnalysisStage.TakingStock => 0.03,
                AnalysisStage.FindingTools => 0.08,
                AnalysisStage.Preparing => 0.15,
                AnalysisStage.Opening => 0.35,
                AnalysisStage.Working or AnalysisStage.Understanding when progress.ProjectCount > 0 =>
                    0.5 + 0.38 * (progress.ProjectIndex - (progress.Stage == AnalysisStage.Working ? 1 : 0.5))
                        / progress.ProjectCount,
                AnalysisStage.Working or AnalysisStage.Understanding => 0.5,
                AnalysisStage.Tracing => 0.9,
                AnalysisStage.WritingStories => 0.96,
                _ => 1
            };
        }
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular form, so 0 gives "0 endpoints".
    /// </summary>
    private static string Count(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";
}
