using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Tests;

/// <summary>The overview, the endpoint list and what it keeps, on the sample shop (the Core statics StoryCache calls).</summary>
[Collection("SampleShop")]
public sealed class CatalogTests(SampleShopFixture shop)
{
    const string Place = "E:POST /orders", LookUp = "E:GET /orders/{id}", Order = "T:SampleShop.Orders.Order";

    EndpointFlow? Flow(string id) => FlowBuilder.Build(shop.Graph, id);

    EndpointCatalog Endpoints(GraphFilter? filter = null) => EndpointCatalog.Build(shop.Graph, filter ?? GraphFilter.None, Flow);

    StoredCatalog Stored(GraphFilter? filter = null) => StoredCatalog.Build(shop.Graph, filter ?? GraphFilter.None, Flow);

    static IEnumerable<string> Ids(IEnumerable<EndpointEntry> entries) => entries.Select(e => e.Id);

    [Fact]
    public void The_overview_lists_endpoints_by_area_the_background_work_what_it_keeps_and_who_is_allowed()
    {
        var overview = AppOverview.Build(shop.Graph.SolutionName, Endpoints(), Stored(), Flow);

        Assert.Equal(["Orders", "Products"], overview.Groups.Select(g => g.Name));
        Assert.Equal([Place, LookUp], Ids(overview.Groups[0].Entries));
        Assert.Equal((3, 1), (overview.Endpoints, overview.Background));
        Assert.Equal(StartKind.Trigger, Assert.Single(overview.BackgroundGroups.SelectMany(g => g.Entries)).Start?.Kind);
        var order = Assert.Single(overview.Things, t => t.Id == Order);
        Assert.Equal((1, 1), (order.ChangedBy, order.ReadBy));
        Assert.Contains("orders", overview.Sentence);
        Assert.Equal([1, 1, 1, 0], new[] { AccessKind.Public, AccessKind.Authenticated, AccessKind.AuthorisedPolicy, AccessKind.Unspecified }
            .Select(overview.Access.Of));
        Assert.False(overview.NoRestrictions);
        Assert.Equal(overview.Endpoints + overview.Background, overview.Coverage.Full + overview.Coverage.Partial);
    }

    [Fact]
    public void The_endpoint_list_narrows_by_words_action_and_who_is_allowed_and_groups_by_who()
    {
        var catalog = Endpoints();
        var rule = Assert.Single(catalog.AccessNames);

        Assert.Equal([LookUp], Ids(EndpointCatalog.Search(catalog, "look up orders", null, false, null, false)));
        Assert.Equal([Place], Ids(EndpointCatalog.Search(catalog, "", EndpointAction.Create, false, null, false)));
        Assert.Equal([Place], Ids(EndpointCatalog.Search(catalog, "", null, true, null, false)));
        Assert.Equal([Place], Ids(EndpointCatalog.Search(catalog, "", null, false, rule.Filter, false)));
        Assert.Equal(["Products"], EndpointCatalog.Search(catalog, "", null, false, new AccessFilter(AccessKind.Public, null, null), false)
            .Select(e => e.Group));
        Assert.Single(EndpointCatalog.Search(catalog, "stock", null, false, null, background: true));
        Assert.Empty(EndpointCatalog.Search(catalog, "refund", null, false, null, false));

        var byWho = EndpointCatalog.ByAccess(catalog, EndpointCatalog.Search(catalog, "", null, false, null, false), false);
        Assert.Equal([AccessWords.Heading(AccessKind.Public), AccessWords.Heading(AccessKind.Authenticated), AccessWords.RuleHeading("Customers", false)],
            byWho.Select(g => g.Name));
        Assert.Equal([Place], Ids(byWho[2].Entries));
    }

    [Fact]
    public void The_order_picture_shows_what_changes_it_and_what_reads_it_narrowed_by_detail_and_by_who()
    {
        var stored = Stored();
        var order = Assert.Single(stored.Things, t => t.Id == Order);

        var view = StoredCatalog.Narrow(order, null, null);
        var change = Assert.Single(view.Changes);
        Assert.Equal((Place, DataAccess.Create), (change.Use.Endpoint.Id, change.Does));
        Assert.Equal([LookUp], Ids(view.Reads.Select(l => l.Use.Endpoint)));
        Assert.Contains("customers", StoredCatalog.Who(order, null));

        Assert.Equal([Place], Ids(StoredCatalog.Narrow(order, "Total", null).Changes.Select(l => l.Use.Endpoint)));
        var signedIn = StoredCatalog.Narrow(order, null, new AccessFilter(AccessKind.Authenticated, null, null));
        Assert.Empty(signedIn.Changes);
        Assert.Equal([LookUp], Ids(signedIn.Reads.Select(l => l.Use.Endpoint)));

        var hit = Assert.Single(StoredCatalog.Search(stored, "order total"));
        Assert.Equal((Order, "Total"), (hit.Thing.Id, hit.Part?.Key));
        Assert.Empty(StoredCatalog.Search(stored, "refund"));
    }

    [Fact]
    public void A_filter_that_hides_everything_leaves_every_list_empty()
    {
        var hidden = GraphFilter.None with { HiddenProjects = GraphFilter.None.HiddenProjects.Union(shop.Graph.Projects) };
        var endpoints = Endpoints(hidden);
        var stored = Stored(hidden);

        var overview = AppOverview.Build(shop.Graph.SolutionName, endpoints, stored, Flow);

        Assert.Equal((0, 0, 0, 0), (overview.Endpoints, overview.Background, overview.Things.Count, overview.UnnamedUses));
        Assert.Empty(EndpointCatalog.Search(endpoints, "", null, false, null, false));
        Assert.Empty(StoredCatalog.Search(stored, ""));
    }
}
