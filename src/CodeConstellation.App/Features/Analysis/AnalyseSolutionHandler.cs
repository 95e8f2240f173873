using CodeConstellation.App.Services;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Storage;
using MediatR;

namespace CodeConstellation.App.Features.Analysis;

/// <summary>
/// Analyses a .NET solution and, on success, records it as a recent open.
/// </summary>
public sealed class AnalyseSolutionHandler(
	ISolutionAnalyzer        analyzer,
	IRecentStore             recents,
	StoryCache stories)
	: IRequestHandler<AnalyseSolutionCommand, AnalysisResult>
{
	public async Task<AnalysisResult> Handle(AnalyseSolutionCommand request, CancellationToken cancellationToken)
	{
		// With no progress sink the relay is null and every Forward below does nothing.
		var relay = request.Progress is null ? null : new Relay(request.Progress);

		// Analysis is CPU/IO-bound and must not tie up the UI thread.
		var result = await Task.Run(() => analyzer.AnalyseAsync(request.Path, relay, cancellationToken), cancellationToken);
		// A graph with no projects skips warming and recording, so it is never added to recents,
		// yet Finalising is still sent below.
		if (result.Graph.Projects.Count > 0)
		{
			// Warm the overview here - the same graph OverviewPage then reads from the cache -
			// so the startup still screen ends on a real summary, not a blank one.
			relay?.Forward(new AnalysisProgress(AnalysisStage.Insights)
			{
				EndpointsFound  = relay.EndpointsFound,
				BackgroundFound = relay.BackgroundFound
			});
			var overview = await Task.Run(() => stories.Warm(result.Graph), cancellationToken);

			// What it found - shown in the startup still's summary line.
			relay?.Forward(new AnalysisProgress(AnalysisStage.Insights)
			{
				EndpointsFound  = overview.Endpoints,
				BackgroundFound = overview.Background,
				ThingsFound     = overview.Things.Count
			});

			// Reached only after warming completes, so a cancelled or throwing warm leaves recents
			// untouched.
			await recents.TouchAsync(request.Path);
		}

		// Final beat: everything is computed and recorded, so the last phase is sent now.
		relay?.Forward(new AnalysisProgress(AnalysisStage.Finalising)
		{
			EndpointsFound  = relay.EndpointsFound,
			BackgroundFound = relay.BackgroundFound
		});
		return result;
	}



	/// <summary>
	/// Remembers the headline counts as they pass, so the handler can show them on the
	/// Insights phase without the analyzer needing the graph to tell it.
	/// </summary>
	private sealed class Relay(IProgress<AnalysisProgress> inner) : IProgress<AnalysisProgress>
	{
		public int EndpointsFound  { get; private set; }
		public int BackgroundFound { get; private set; }

		public void Report(AnalysisProgress value)
		{
			// Max keeps each count from dropping when a later report carries a smaller value or
			// zero, so 12 followed by 0 stays 12.
			EndpointsFound  = Math.Max(EndpointsFound,  value.EndpointsFound);
			BackgroundFound = Math.Max(BackgroundFound, value.BackgroundFound);
			// Finalising is held back: the startup still treats it as the last phase,
			// so it's emitted once recording is done, not mid-handler.
			if (value.Stage != AnalysisStage.Finalising)
				inner.Report(value);
		}

		/// <summary>
		/// Forward skips both the Finalising hold-back and the count tracking, so the handler's own
		/// reports, Finalising included, always reach the inner sink.
		/// </summary>
		public void Forward(AnalysisProgress value) => inner.Report(value);
	}

}
