namespace CodeConstellation.Core.Endpoints;

/// <summary>
/// Places a flow's steps on a grid: down the rows in story order, a decision's ways on side by side in lanes.
/// Only steps whose divisions are all open are placed; a closed division stands for everything inside it.
/// </summary>
public static class FlowLayout
{
    public static FlowPlacement Arrange(EndpointFlow flow, IReadOnlySet<string> expanded)
    {
        var layout = new Layout(flow.Steps.Where(s => s.ParentId is not null).ToLookup(s => s.ParentId!, StringComparer.Ordinal), expanded);
        layout.Sequence(flow.Steps.Where(s => s.ParentId is null).ToList(), 0, 0, 0, []);
        return new FlowPlacement(layout.Placed, layout.Links);
    }

    /// <summary>A way out of a placed step, into whatever comes next, with the arm it follows.</summary>
    private sealed record Exit(string FromId, string? Label);

    private sealed class Layout(ILookup<string, FlowStep> children, IReadOnlySet<string> expanded)
    {
        private int _lanes;

        public List<PlacedStep> Placed { get; } = [];
        public List<FlowLink> Links { get; } = [];

        /// <summary>Places steps one under another from a row, linking each in; returns the ways out and the next free row.</summary>
        public (List<Exit> Exits, int Row) Sequence(IReadOnlyList<FlowStep> steps, int lane, int row, int depth, List<Exit> pending)
        {
            foreach (var step in steps)
            {
                Placed.Add(new PlacedStep(step, lane, row++, depth));
                Links.AddRange(pending.Select(p => new FlowLink(p.FromId, step.Id, p.Label)));
                var inner = children[step.Id].ToList();
                if (inner.Count == 0 || !expanded.Contains(step.Id))
                {
                    pending = Ends(step) ? [] : [new Exit(step.Id, null)];
                    continue;
                }
                if (step.Arms.Count == 0)
                {
                    (pending, row) = Sequence(inner, lane, row, depth + 1, [new Exit(step.Id, null)]);
                    continue;
                }

                // The first arm that carries on keeps the lane, or the first arm at all when none carries on and none
                // is empty; every other arm gets a lane of its own.
                var arms = Enumerable.Range(0, step.Arms.Count).Select(a => inner.Where(c => c.Arm == a).ToList()).ToList();
                var keeper = arms.FindIndex(a => a.Count > 0 && !Ends(a[^1]));
                if (keeper < 0 && arms.All(a => a.Count > 0)) keeper = 0;
                // Rows go on below the arms that carry on; an arm that ends beside them takes no rows from what follows.
                var exits = new List<Exit>();
                var (bottom, last) = (row, row);
                for (var a = 0; a < arms.Count; a++)
                {
                    var label = step.Arms[a].Label;
                    if (arms[a].Count == 0)
                    {
                        exits.Add(new Exit(step.Id, label));
                        continue;
                    }
                    var (armExits, end) = Sequence(arms[a], a == keeper ? lane : ++_lanes, row, depth + 1, [new Exit(step.Id, label)]);
                    exits.AddRange(armExits);
                    if (armExits.Count > 0) bottom = Math.Max(bottom, end);
                    last = Math.Max(last, end);
                }
                (pending, row) = (exits, exits.Count > 0 ? bottom : last);
            }
            return (pending, row);
        }

        private static bool Ends(FlowStep step) => step.Kind is StepKind.Response or StepKind.End;
    }
}
