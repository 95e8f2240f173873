/*
 * Builds a small hand-made graph and checks what the insight analysis reports on it: cycles at
 * type and namespace level, layer-rule violations, per-node figures and dead-code candidates, plus
 * how the insight overlay marks a projected types map. SmallGraph is also used by the map and
 * search tests, so changing its nodes or edges moves their expectations too. The sample tests run
 * the same analysis through the app's mediator on the analysed sample shop.
 */
using CodeConstellation.App.Features.Insights;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Tests;

/// <summary>A small graph: a Domain project that references Infrastructure, two types that use each other.</summary>
internal static class SmallGraph
{
    /// <summary>
    /// Defaults to project Core and public access, so callers pass only what differs; the last two
    /// positional fields are always null and 0, and the other properties are set with `with`.
    /// </summary>
    public static GraphNode Node(string id, NodeKind kind, string name, string ns = "", string project = "Core", string access = "public") =>
        new(id, kind, name, ns, project, access, null, 0);

    /// <summary>
    /// Edges default to the Uses kind, and each one gets the same trailing 1.
    /// </summary>
    public static GraphEdge Edge(string from, string to, EdgeKind kind = EdgeKind.Uses) => new(from, to, kind, 1);

    /// <summary>
    /// A and B use each other across namespaces Shop and Shop.Sub, A.Run calls into the Infra
    /// project's Store.Save, the endpoint reaches A.Run, and B.Unused is a private method with no
    /// incoming edge.
    /// </summary>
    public static CodeGraph Build() => new()
    {
        SolutionName = "Small",
        Projects = ["Core", "Infra"],
        Nodes =
        [
            Node("J:Core", NodeKind.Project, "Core") with { Layer = "Domain" },
            Node("J:Infra", NodeKind.Project, "Infra", project: "Infra") with { Layer = "Infrastructure" },
            Node("K:Dapper", NodeKind.Package, "Dapper", project: ""),
            Node("T:Shop.A", NodeKind.Class, "A", "Shop") with { LinesOfCode = 30 },
            Node("T:Shop.Sub.B", NodeKind.Class, "B", "Shop.Sub") with { LinesOfCode = 20 },
            Node("T:Infra.Store", NodeKind.Class, "Store", "Infra.Persistence.Sql", "Infra"),
            Node("M:Shop.A.Run", NodeKind.Method, "A.Run()", "Shop") with { ContainerId = "T:Shop.A", Complexity = 3, LinesOfCode = 9 },
            Node("M:Shop.Sub.B.Help", NodeKind.Method, "B.Help()", "Shop.Sub", access: "private") with { ContainerId = "T:Shop.Sub.B", Complexity = 2 },
            Node("M:Shop.Sub.B.Unused", NodeKind.Method, "B.Unused()", "Shop.Sub", access: "private") with { ContainerId = "T:Shop.Sub.B", Complexity = 1 },
            Node("M:Infra.Store.Save", NodeKind.Method, "Store.Save()", "Infra.Persistence.Sql", "Infra") with { ContainerId = "T:Infra.Store" },
            Node("E:POST /orders", NodeKind.Endpoint, "POST /orders") with { HttpVerb = "POST", Route = "/orders" },
        ],
        Edges =
        [
            Edge("J:Core", "J:Infra", EdgeKind.References),
            Edge("J:Infra", "K:Dapper", EdgeKind.DependsOn),
            Edge("T:Shop.A", "T:Shop.Sub.B"),
            Edge("T:Shop.Sub.B", "T:Shop.A", EdgeKind.TypeReference),
            Edge("M:Shop.A.Run", "M:Shop.Sub.B.Help", EdgeKind.Calls),
            Edge("M:Shop.A.Run", "M:Infra.Store.Save", EdgeKind.Calls),
            Edge("E:POST /orders", "M:Shop.A.Run", EdgeKind.Rest),
        ],
    };
}

public sealed class InsightTests
{
    /// <summary>
    /// Built once and only read by the tests.
    /// </summary>
    static readonly CodeGraph Graph = SmallGraph.Build();

    /// <summary>
    /// An instance field, so each test's own class instance analyses the graph again with the
    /// default rules.
    /// </summary>
    readonly InsightReport _report = InsightAnalyzer.Analyse(Graph, ArchitectureRules.Defaults);

    [Fact]
    public void Two_types_that_use_each_other_are_a_cycle_at_both_levels()
    {
        // The type cycle comes from the Uses edge A to B and the TypeReference edge back; the same
        // two edges make Shop and Shop.Sub a namespace cycle.
        Assert.Contains(_report.Cycles, c => c.Level == CycleLevel.Type && c.Members.SequenceEqual(["T:Shop.A", "T:Shop.Sub.B"]));
        Assert.Contains(_report.Cycles, c => c.Level == CycleLevel.Namespace && c.Members.SequenceEqual(["N:Shop", "N:Shop.Sub"]));
        Assert.Equal(CycleLevel.Namespace, _report.Cycles[0].Level);
    }

    [Fact]
    public void A_domain_project_using_infrastructure_breaks_a_default_rule_at_project_and_type_level()
    {
        var rule = new ArchitectureRule("Domain", "Infrastructure");
        // Core is in the Domain layer and references Infra, which is in the Infrastructure layer.
        Assert.Contains(new RuleViolation(rule, "J:Core", "J:Infra"), _report.Violations);
        // There is no edge from A to Store; the type-level violation has to come from A.Run
        // calling Store.Save.
        Assert.Contains(new RuleViolation(rule, "T:Shop.A", "T:Infra.Store"), _report.Violations);
        Assert.DoesNotContain(_report.Violations, v => v.Rule != rule);
        // No unit in this graph has an Application layer, so the default Domain-to-Application
        // rule matches nothing.
        Assert.Contains(new ArchitectureRule("Domain", "Application"), _report.UnmatchedRules);
    }

    [Fact]
    public void Figures_cover_members_types_namespaces_and_projects()
    {
        // The figures trace from the graph: Run has 9 lines, no counted incoming use, two calls
        // out and complexity 3; A adds B's use of it, B and Store as its targets and Run's
        // complexity; Core sums 30+20 lines and 3+2+1 complexity.
        Assert.Equal(new NodeMetrics(9, 0, 2, 3), _report.Metrics["M:Shop.A.Run"]);
        Assert.Equal(new NodeMetrics(30, 1, 2, 3), _report.Metrics["T:Shop.A"]);
        Assert.Equal(new NodeMetrics(20, 1, 1, 3), _report.Metrics["T:Shop.Sub.B"]);
        Assert.Equal(new NodeMetrics(50, 0, 1, 6), _report.Metrics["J:Core"]);
        // The one use comes from Shop's A through Run's call into Store.Save.
        Assert.Equal(1, _report.Metrics["N:Infra.Persistence.Sql"][HotspotMetric.FanIn]);
    }

    [Fact]
    public void An_unused_private_member_is_certain_dead_code_and_what_is_called_is_not()
    {
        // Unused is private and nothing points at it.
        Assert.Contains(new DeadCodeCandidate("M:Shop.Sub.B.Unused", DeadCodeConfidence.Certain), _report.DeadCode);
        // Help is private but called by Run, and Run is reached from the endpoint.
        Assert.DoesNotContain(_report.DeadCode, c => c.Id is "M:Shop.Sub.B.Help" or "M:Shop.A.Run" or "E:POST /orders");
        // Certain candidates are listed first.
        Assert.Equal(DeadCodeConfidence.Certain, _report.DeadCode[0].Confidence);
    }

    /// <summary>
    /// A side can be a layer, matched here without case ("infrastructure"), a project or package
    /// name, or a pattern with * and ?; "*.Persistence" catches Infra.Persistence.Sql while a bare
    /// "Persistence" does not, and the last row fails because Store lives in Infra itself.
    /// </summary>
    [Theory]
    [InlineData("*.Persistence", "Core", true)]
    [InlineData("infra.persistence.sql", "Core", true)]
    [InlineData("infrastructure", "Core", true)]
    [InlineData("Infr?", "Core", true)]
    [InlineData("Dapper", "Infra", true)]
    [InlineData("Persistence", "Core", false)]
    [InlineData("*.Persistence", "Infra", false)]
    public void A_rule_side_is_a_layer_or_a_pattern_and_a_unit_never_breaks_a_rule_by_using_itself(string to, string from, bool broken)
    {
        // Only the one rule is given, not the defaults.
        var report = InsightAnalyzer.Analyse(Graph, [new ArchitectureRule(from, to)]);
        Assert.Equal(broken, report.Violations.Count > 0);
    }

    [Fact]
    public void Cycle_detection_ignores_self_loops_and_orders_larger_cycles_first()
    {
        // Each link is "from to" with one-letter ids: a's self-loop is dropped, x and y form a
        // pair, b, c and d form a triangle, and d to e joins no cycle.
        string[] links = ["a a", "x y", "y x", "b c", "c d", "d b", "d e"];
        var graph = new CodeGraph
        {
            Nodes = [.. "abcdexy".Select(c => SmallGraph.Node(c.ToString(), NodeKind.Class, c.ToString(), "Ns"))],
            Edges = [.. links.Select(l => SmallGraph.Edge(l[..1], l[2..]))],
        };
        var cycles = InsightAnalyzer.Analyse(graph, []).Cycles;
        // The three-member cycle comes before the two-member one.
        Assert.Equal(["b c d", "x y"], cycles.Select(c => string.Join(" ", c.Members)));
    }

    [Fact]
    public void The_cycle_overlay_marks_the_cycle_its_holders_and_its_edges()
    {
        // An unfiltered types map, which holds the three classes.
        var slice = GraphProjector.Project(Graph, new ViewRequest(ViewKind.Types, GraphFilter.None, null, null));
        var overlay = InsightOverlay.Apply(Graph, slice, _report, OverlayRequest.None with { Kind = InsightKind.Cycles });
        // Marks come in slice node order, so zipping them with the ids pairs each mark with its
        // node.
        var marks = slice.Nodes.Select(n => n.Id).Zip(overlay.Marks).ToDictionary();
        // A and B are cycle members and get 2; Store is in no cycle and gets 0.
        Assert.Equal((2, 2, 0), (marks["T:Shop.A"], marks["T:Shop.Sub.B"], marks["T:Infra.Store"]));
        // Just the A-to-B and B-to-A edges are marked 1.
        Assert.Equal(2, overlay.EdgeMarks.Count(m => m == 1));

        var heat = InsightOverlay.Apply(Graph, slice, _report, OverlayRequest.None with { Kind = InsightKind.Hotspots, Metric = HotspotMetric.Lines });
        // Slice nodes are ordered so Store, in namespace Infra.Persistence.Sql, comes before
        // Shop's types.
        Assert.Equal(["T:Infra.Store", "T:Shop.A", "T:Shop.Sub.B"], slice.Nodes.Select(n => n.Id));
        // Values are the raw line counts in slice order, Store having none set.
        Assert.Equal([0, 30, 20], heat.Values);
        // Heat is scaled so the largest value, A's 30, reaches 1.0.
        Assert.Equal(1.0, heat.Heat.Max());
        // Without an insight kind, the shared empty overlay instance is returned.
        Assert.Same(SliceOverlay.None, InsightOverlay.Apply(Graph, slice, _report, OverlayRequest.None));
    }
}

[Collection("SampleShop")]
public sealed class SampleInsightTests(SampleShopFixture shop)
{
    [Fact]
    public async Task Hotspots_rank_the_sample_by_each_measure()
    {
        // Reuses the mediator built in SampleMapTests rather than building another.
        var report = await SampleMapTests.Program.Send(new GetInsightsQuery(shop.Graph, ArchitectureRules.Defaults));
        var slice = GraphProjector.Project(shop.Graph, new ViewRequest(ViewKind.Types, GraphFilter.None, null, null));
        foreach (var metric in new[] { HotspotMetric.FanIn, HotspotMetric.FanOut, HotspotMetric.Lines, HotspotMetric.Complexity })
        {
            var overlay = InsightOverlay.Apply(shop.Graph, slice, report, OverlayRequest.None with { Kind = InsightKind.Hotspots, Metric = metric });
            // Every measure must scale some node to 1.0 and give one value per slice node.
            Assert.Equal(1.0, overlay.Heat.Max());
            Assert.Equal(slice.Nodes.Count, overlay.Values.Count);
        }
        Assert.True(report.Metrics["T:SampleShop.Orders.Order"].FanIn >= 2);
    }
}

