using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Views;

namespace CodeConstellation.App.Features.Graph;

/// <summary>
/// The slice flattened into parallel typed arrays - the shape that crosses the
/// boundary to the script. Colours resolve <i>here</i>, from the shared palette,
/// so names and chips on screen always agree.
/// </summary>
public sealed record GraphPayload(
	string[] Ids,
	string[] Labels,
	int[]    Kinds,
	int[]    Clusters,
	string[] ClusterNames,
	string[] ClusterColors,
	int[]    Edges,
	int[]    EdgeKinds,
	int[]    EdgeWeights,
	bool[]   EdgeInferred,
	int[]    Weights,
	string   Layout,
	int[]    Rings,
	string   Overlay,
	int[]    Marks,
	int[]    EdgeMarks,
	double[] Heat)
{
	/// <summary>A crowd of hues, not a spectrum - colour tells you what a thing is.</summary>
	private static readonly string[] Palette =
	[
		"#7dd3fc", "#a78bfa", "#34d399", "#fbbf24", "#f472b6",
		"#60a5fa", "#fb923c", "#2dd4bf", "#e879f9", "#a3e635"
	];

	/// <summary>Flattens a slice - and, when it has one, its insight overlay - into shippable arrays.</summary>
	public static GraphPayload From(GraphSlice slice, SliceOverlay? overlay = null)
	{
		// A null overlay becomes SliceOverlay.None, so the overlay fields below are read without
		// null checks.
		overlay ??= SliceOverlay.None;
		// Index once - edges would otherwise search the node list per endpoint.
		var nodeIndex = slice.Nodes.Select((node, i) => (node.Id, i)).ToDictionary(n => n.Id, n => n.i);

		// Arguments are positional and must stay in the record's parameter order. Node ids must be
		// unique and every edge endpoint must be a node of the slice, or building or reading the
		// index throws. Edges holds two indices per edge, so edge k sits at [2k] and [2k+1]; an
		// edge from the first node to the fourth gives 0, 3. Colours wrap after ten, so cluster 10
		// shares cluster 0's hue.
		return new GraphPayload(
			slice.Nodes.Select(n => n.Id).ToArray(),
			slice.Nodes.Select(n => n.Name).ToArray(),
			slice.Nodes.Select(n => (int)n.Kind).ToArray(),
			slice.Clusters.ToArray(),
			slice.ClusterNames.ToArray(),
			slice.ClusterNames.Select((_, i) => Palette[i % Palette.Length]).ToArray(),
			slice.Edges.SelectMany(e => new[] { nodeIndex[e.SourceId], nodeIndex[e.TargetId] }).ToArray(),
			slice.Edges.Select(e => (int)e.Kind).ToArray(),
			slice.Edges.Select(e => e.Weight).ToArray(),
			slice.Edges.Select(e => e.Inferred).ToArray(),
			// A density lens sizes *things*, not pairs, from the overlay's values.
			// The weights stay in EdgeWeights, untouched, for the flow.
			overlay.Kind == InsightKind.Density ? overlay.Values.ToArray() : slice.Weights.ToArray(),
			slice.Layout.ToString().ToLowerInvariant(),
			slice.Rings.ToArray(),
			overlay.Kind switch
			{
				InsightKind.Cycles     => "cycles",
				InsightKind.Violations => "rules",
				InsightKind.Density    => "hotspots",
				InsightKind.DeadCode   => "dead",
				_                      => "none"
			},
			overlay.Marks.ToArray(),
			overlay.EdgeMarks.ToArray(),
			overlay.Heat.ToArray());
	}
}
