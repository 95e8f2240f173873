/*
 * Checks the maps the projector draws from SmallGraph: the solution map, namespace and type
 * drill-down, the call graph around a type, focus by hops, paths, filtering and community
 * grouping. A second class asks for every map of the analysed sample through the app's mediator
 * and checks each slice hangs together: edges only between shown nodes, cluster indices used
 * without gaps and one weight per node.
 */
using System.Collections.Immutable;
using CodeConstellation.App;
using CodeConstellation.App.Commands;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Tests;

/// <summary>The projection's rules on a small hand-built graph.</summary>
public sealed class MapTests
{
    static readonly CodeGraph Graph = SmallGraph.Build();

    /// <summary>
    /// A null filter becomes GraphFilter.None.
    /// </summary>
    static GraphSlice Map(ViewKind kind, GraphFilter? filter = null, string? project = null, string? ns = null) =>
        GraphProjector.Project(Graph, new ViewRequest(kind, filter ?? GraphFilter.None, project, ns));

    static IEnumerable<string> Ids(GraphSlice slice) => slice.Nodes.Select(n => n.Id);

    [Fact]
    public void The_solution_map_shows_projects_and_packages_by_layer_with_their_references()
    {
        var slice = Map(ViewKind.Solution);
        Assert.Equal(["J:Core", "J:Infra", "K:Dapper"], Ids(slice));
        // Projects are clustered by their layer and packages get a cluster of their own.
        Assert.Equal(["Domain", "Infrastructure", "Packages"], slice.ClusterNames);
        // The References edge is shown as a ProjectReference and the DependsOn edge as a
        // PackageReference.
        Assert.Equal([EdgeKind.ProjectReference, EdgeKind.PackageReference], slice.Edges.Select(e => e.Kind));
        Assert.Equal([0, 2, 6], slice.Rings);
    }

    [Fact]
    public void Drilling_from_namespaces_to_types_to_calls_narrows_to_what_was_chosen()
    {
        var namespaces = Map(ViewKind.Namespaces, project: "Core");
        Assert.Equal(["N:Shop", "N:Shop.Sub"], Ids(namespaces));
        // A and B use each other, so the two namespaces get an edge each way.
        Assert.Equal(2, namespaces.Edges.Count);

        // Only Shop.Sub's B is returned, not Shop's A.
        Assert.Equal(["T:Shop.Sub.B"], Ids(Map(ViewKind.Types, project: "Core", ns: "Shop.Sub")));

        var calls = GraphProjector.Project(Graph, new ViewRequest(ViewKind.CallGraph, GraphFilter.None, null, null) { TypeId = "T:Shop.A" });
        // Run, the method it calls, the endpoint that reaches it and the Store method it calls;
        // the order follows the clusters A, B, Endpoints, Store.
        Assert.Equal(["M:Shop.A.Run", "M:Shop.Sub.B.Help", "E:POST /orders", "M:Infra.Store.Save"], Ids(calls));
        // The endpoint's Endpoint kind is shown as HttpEndpoint on this map.
        Assert.Equal(NodeKind.HttpEndpoint, calls.Nodes[2].Kind);
        Assert.Equal(["A", "B", "Endpoints", "Store"], calls.ClusterNames);
    }

    [Fact]
    public void Focus_widens_step_by_step_and_a_path_reads_from_its_start_or_offers_the_reverse()
    {
        var sizes = Enumerable.Range(1, 3).Select(hops => GraphProjector.Project(Graph,
            new ViewRequest(ViewKind.Focus, GraphFilter.None, null, null) { FocusId = "J:Core", Hops = hops }).Nodes.Count);
        // One hop from Core reaches Infra, two add Dapper, and a third finds nothing more.
        Assert.Equal([2, 3, 3], sizes);

        var path = new ViewRequest(ViewKind.PathBetween, GraphFilter.None, null, null) { PathFromId = "E:POST /orders", PathToId = "M:Infra.Store.Save" };
        var slice = GraphProjector.Project(Graph, path);
        Assert.Equal(["E:POST /orders", "M:Shop.A.Run", "M:Infra.Store.Save"], Ids(slice));
        // Rings give each node's distance along the path from the endpoint.
        Assert.Equal([0, 1, 2], slice.Rings);
        Assert.Null(slice.Notice);

        // Store.Save has no outgoing edges, so the swapped path finds nothing and offers the
        // reverse with a notice.
        var back = GraphProjector.Project(Graph, path with { PathFromId = path.PathToId, PathToId = path.PathFromId });
        Assert.Empty(back.Nodes);
        Assert.NotNull(back.Notice);
        Assert.True(back.ReverseAvailable);
    }

    [Fact]
    public void The_filter_hides_nodes_and_their_edges_everywhere_and_an_all_hidden_map_has_no_notice()
    {
        var noInfra = GraphFilter.None with { HiddenProjects = ImmutableHashSet.Create("Infra") };
        Assert.DoesNotContain(Map(ViewKind.Types, noInfra).Nodes, n => n.Project == "Infra");
        // Dapper has an empty project name, so it stays when Infra is hidden.
        Assert.Equal(["J:Core", "K:Dapper"], Ids(Map(ViewKind.Solution, noInfra)));
        // Both solution edges touch J:Infra, so hiding it leaves none.
        Assert.Empty(Map(ViewKind.Solution, noInfra).Edges);

        var noCalls = GraphFilter.None with { HiddenEdgeKinds = [EdgeKind.Calls] };
        var calls = GraphProjector.Project(Graph, new ViewRequest(ViewKind.CallGraph, noCalls, null, null));
        Assert.DoesNotContain(calls.Edges, e => e.Kind == EdgeKind.Calls);

        var nothing = Map(ViewKind.Types, GraphFilter.None with { HiddenNodeKinds = [NodeKind.Class] });
        Assert.Empty(nothing.Nodes);
        // An all-hidden map is empty without a notice.
        Assert.Null(nothing.Notice);
    }

    [Fact]
    public void Communities_group_tightly_joined_nodes_the_same_way_every_time()
    {
        var request = new ViewRequest(ViewKind.Types, GraphFilter.None, null, null) { Grouping = Grouping.Communities };
        var first = GraphProjector.Project(Graph, request);
        // Two runs of the same request must give the same cluster numbers.
        Assert.Equal(first.Clusters, GraphProjector.Project(Graph, request).Clusters);
        // A, B and Store are all joined by edges and end up in one community.
        Assert.Single(first.ClusterNames);
        Assert.True(GraphProjector.SupportsCommunities(ViewKind.Types));
        Assert.False(GraphProjector.SupportsCommunities(ViewKind.Solution));
        // Without communities, types are grouped by namespace.
        Assert.Equal(["Infra.Persistence.Sql", "Shop", "Shop.Sub"], Map(ViewKind.Types).ClusterNames);
    }
}

/// <summary>Every map on the analysed sample shop, asked for the way the program asks.</summary>
[Collection("SampleShop")]
public sealed class SampleMapTests(SampleShopFixture shop)
{
    /// <summary>
    /// One mediator, built from the app's own registration with a temporary data folder, shared by
    /// the sample test classes.
    /// </summary>
    internal static readonly IMediator Program = new ServiceCollection()
        .AddCodeConstellation(new LaunchOptions(null), Path.Combine(Path.GetTempPath(), "cc-map-tests")).BuildServiceProvider().GetRequiredService<IMediator>();

    /// <summary>
    /// Blocks on the mediator call so each map can be built inline.
    /// </summary>
    GraphSlice Map(ViewKind kind, string? focus = null, int hops = 1, string? from = null, string? to = null) =>
        Program.Send(new GetGraphSliceQuery(shop.Graph, new ViewRequest(kind, GraphFilter.None, null, null)
            { FocusId = focus, Hops = hops, PathFromId = from, PathToId = to })).GetAwaiter().GetResult();

    [Fact]
    public void Each_map_is_drawn_from_its_own_nodes()
    {
        GraphSlice[] slices =
        [
            Map(ViewKind.Solution), Map(ViewKind.Namespaces), Map(ViewKind.Types), Map(ViewKind.CallGraph), Map(ViewKind.Flows),
            Map(ViewKind.Focus, focus: "T:SampleShop.Orders.OrderStore", hops: 2), Map(ViewKind.PathBetween, from: "E:POST /orders", to: "T:SampleShop.Orders.Order"),
        ];
        foreach (var slice in slices)
        {
            var ids = slice.Nodes.Select(n => n.Id).ToHashSet();
            Assert.NotEmpty(ids);
            Assert.All(slice.Edges, e => Assert.True(ids.Contains(e.SourceId) && ids.Contains(e.TargetId)));
            // Cluster indices must be exactly 0 to n-1 with each one used.
            Assert.Equal(Enumerable.Range(0, slice.ClusterNames.Count), slice.Clusters.Distinct().Order());
            Assert.Equal(ids.Count, slice.Weights.Count);
        }
        // On the flows map, the endpoint links straight to OrderStore.
        Assert.Contains(slices[4].Edges, e => e.SourceId == "E:POST /orders" && e.TargetId == "T:SampleShop.Orders.OrderStore");
    }
}

