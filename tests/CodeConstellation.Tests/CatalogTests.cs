/*
 * Exercises the overview page, the endpoint catalog and the stored-data catalog on the sample
 * shop. Queries go through the mediator that the app's AddCodeConstellation registration wires
 * into the bUnit service container. xUnit creates a new instance for each test, so each test gets
 * its own temporary data folder and bUnit context, and DisposeAsync releases both. The tests cover
 * searching and grouping, narrowing stored things by part and by access, a filter that hides every
 * project, queries that finish out of order because a pipeline behaviour holds them back, and a
 * second solution, Library, analysed during the test to check inferred writes.
 */
using Bunit;
using CodeConstellation.Analysis;
using CodeConstellation.App;
using CodeConstellation.App.Components.Endpoints;
using CodeConstellation.App.Components.Information;
using CodeConstellation.App.Components.Overview;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Tests;

/// <summary>The overview, the endpoint list and what it keeps, on the sample shop, through the app's own registration.</summary>
[Collection("SampleShop")]
public sealed class CatalogTests : IAsyncLifetime
{
    /// <summary>
    /// Ids used below: an endpoint is E: plus its verb and route, and a type is T: plus its full
    /// name.
    /// </summary>
    const string Place = "E:POST /orders", LookUp = "E:GET /orders/{id}", Order = "T:SampleShop.Orders.Order";

    private readonly string _data = Directory.CreateTempSubdirectory("cc-catalogs-").FullName;
    private readonly BunitContext _ui = new();
    private readonly SampleShopFixture _shop;

    public CatalogTests(SampleShopFixture shop)
    {
        _shop = shop;
        // The same registration the app uses, given no launch target and this instance's data
        // folder, so queries reach their real handlers.
        _ui.Services.AddCodeConstellation(new LaunchOptions(null), _data);
        // In Loose mode, bUnit answers JavaScript calls that were not set up in advance with
        // default values instead of failing the render.
        _ui.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _ui.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    private IMediator Mediator => _ui.Services.GetRequiredService<IMediator>();

    /// <summary>
    /// Every project of the sample is added to the projects that None already hides, so nothing is
    /// left visible.
    /// </summary>
    private GraphFilter HidingEverything => GraphFilter.None with
    {
        HiddenProjects = GraphFilter.None.HiddenProjects.Union(_shop.Graph.Projects),
    };

    /// <summary>
    /// picked.Add is passed as OnAccess, so every access chip the test clicks is recorded in the
    /// caller's list.
    /// </summary>
    private IRenderedComponent<OverviewPage> Overview(GraphFilter filter, List<AccessFilter> picked) => _ui.Render<OverviewPage>(p => p
        .Add(o => o.Graph, _shop.Graph)
        .Add(o => o.Filter, filter)
        .Add(o => o.OnAccess, picked.Add));

    static IEnumerable<string> Ids(IEnumerable<EndpointEntry> entries) => entries.Select(e => e.Id);

    [Fact]
    public void The_overview_lists_the_endpoints_by_area_the_background_work_what_it_keeps_and_who_is_allowed()
    {
        List<AccessFilter> picked = [];
        var page = Overview(GraphFilter.None, picked);
        // The page fills in asynchronously, so the test waits up to 30 seconds for an endpoint
        // title to appear before reading the markup.
        page.WaitForAssertion(() => Assert.Contains("Place an order", page.Markup), TimeSpan.FromSeconds(30));

        var text = page.Find("h1").TextContent;
        Assert.Contains("3 endpoints", text);
        Assert.Contains("orders", text);
        // Only the first three subheads are compared, in order: the two areas and then the
        // background work.
        Assert.Equal(["Orders", "Products", "Background work"], page.FindAll(".text-subhead").Take(3).Select(e => e.TextContent));
        Assert.Contains("Refreshes the stock every few minutes", page.Markup);
        // The Order type is changed by one endpoint and only read by one other.
        Assert.Contains("Changed by 1 · only read by 1", page.Markup);
        var chips = page.FindAll("button[title='List them']");
        // Each of the three endpoints has a different kind of access, so each chip counts 1.
        Assert.Equal(["1 open to anyone", "1 for anyone signed in", "1 limited by rules"], chips.Select(c => c.TextContent.Trim()));

        chips[2].Click();
        // The third chip gives a policy filter with both other fields null.
        Assert.Equal([new AccessFilter(AccessKind.AuthorisedPolicy, null, null)], picked);
    }

    [Fact]
    public async Task The_endpoint_list_narrows_by_words_action_and_who_is_allowed_and_groups_by_who()
    {
        var catalog = await Mediator.Send(new GetEndpointCatalogQuery(_shop.Graph, GraphFilter.None));
        // The sample defines exactly one named access rule; Single fails if there is none or more
        // than one.
        var rule = Assert.Single(catalog.AccessNames);

        Assert.Equal([LookUp], Ids(EndpointCatalog.Search(catalog, "look up orders", null, false, null, false)));
        Assert.Equal([Place], Ids(EndpointCatalog.Search(catalog, "", EndpointAction.Create, false, null, false)));
        // Setting the third argument to true leaves only the order placement in the sample.
        Assert.Equal([Place], Ids(EndpointCatalog.Search(catalog, "", null, true, null, false)));
        Assert.Equal([Place], Ids(EndpointCatalog.Search(catalog, "", null, false, rule.Filter, false)));
        // The public filter leaves only entries grouped under Products.
        Assert.Equal(["Products"], EndpointCatalog.Search(catalog, "", null, false, new AccessFilter(AccessKind.Public, null, null), false)
            .Select(e => e.Group));
        // With background set, the search runs over background work instead, and "stock" matches
        // the stock refresher.
        Assert.Single(EndpointCatalog.Search(catalog, "stock", null, false, null, background: true));
        Assert.Empty(EndpointCatalog.Search(catalog, "refund", null, false, null, false));

        // Grouping the unfiltered list by access gives headings in the order public, signed in,
        // then the Customers rule, and the rule's group holds only the order placement.
        var byWho = EndpointCatalog.ByAccess(catalog, EndpointCatalog.Search(catalog, "", null, false, null, false), false);
        Assert.Equal([AccessWords.Heading(AccessKind.Public), AccessWords.Heading(AccessKind.Authenticated), AccessWords.RuleHeading("Customers", false)],
            byWho.Select(g => g.Name));
        Assert.Equal([Place], Ids(byWho[2].Entries));
    }

    [Fact]
    public async Task The_order_picture_shows_what_changes_it_and_what_reads_it_narrowed_by_detail_and_by_who()
    {
        var stored = await Mediator.Send(new GetStoredCatalogQuery(_shop.Graph, GraphFilter.None));
        var order = Assert.Single(stored.Things, t => t.Id == Order);

        // With no part and no access filter, every use is kept: placing an order is the single
        // change, made as a create, and looking one up is the single read.
        var view = StoredCatalog.Narrow(order, null, null);
        var change = Assert.Single(view.Changes);
        Assert.Equal((Place, DataAccess.Create), (change.Use.Endpoint.Id, change.Does));
        Assert.Equal([LookUp], Ids(view.Reads.Select(l => l.Use.Endpoint)));
        Assert.Contains("customers", StoredCatalog.Who(order, null));

        // Narrowing to the Total part still keeps the placement, which changes that part.
        Assert.Equal([Place], Ids(StoredCatalog.Narrow(order, "Total", null).Changes.Select(l => l.Use.Endpoint)));
        // Narrowing to signed-in callers drops the placement, which needs the rule, and keeps the
        // lookup.
        var signedIn = StoredCatalog.Narrow(order, null, new AccessFilter(AccessKind.Authenticated, null, null));
        Assert.Empty(signedIn.Changes);
        Assert.Equal([LookUp], Ids(signedIn.Reads.Select(l => l.Use.Endpoint)));

        // Search words can match both the thing and its part: "order total" gives one hit, the
        // Order thing at its Total part.
        var hit = Assert.Single(StoredCatalog.Search(stored, "order total"));
        Assert.Equal((Order, "Total"), (hit.Thing.Id, hit.Part?.Key));
        Assert.Empty(StoredCatalog.Search(stored, "refund"));
    }

    [Fact]
    public async Task A_filter_that_hides_everything_empties_every_list_and_the_overview_says_so()
    {
        var endpoints = await Mediator.Send(new GetEndpointCatalogQuery(_shop.Graph, HidingEverything));
        var stored = await Mediator.Send(new GetStoredCatalogQuery(_shop.Graph, HidingEverything));

        // Totals are compared as a pair so a single assertion shows both the endpoint count and
        // the background count at zero.
        Assert.Equal((0, 0), (endpoints.Total, endpoints.BackgroundTotal));
        Assert.Empty(EndpointCatalog.Search(endpoints, "", null, false, null, false));
        Assert.Empty(StoredCatalog.Search(stored, ""));
        // Unnamed must be empty too, not just the named things.
        Assert.Empty(stored.Unnamed);

        var page = Overview(HidingEverything, []);
        page.WaitForAssertion(() => Assert.Contains("The active filters hide everything this application offers.", page.Markup),
            TimeSpan.FromSeconds(30));
    }

    [Fact]
    public void What_was_worked_out_for_an_earlier_filter_does_not_replace_the_overview_or_the_lists_of_the_current_one()
    {
        // The filter is read once and captured, so the held-back predicates compare against this
        // same value.
        var hiding = HidingEverything;
        var release = new TaskCompletionSource();
        // One behaviour per query type makes every query carrying the hiding filter wait for
        // release, while queries with any other filter go straight through.
        _ui.Services.AddSingleton<IPipelineBehavior<GetOverviewQuery, AppOverview>>(new Late<GetOverviewQuery, AppOverview>(q => q.Filter == hiding, release.Task));
        _ui.Services.AddSingleton<IPipelineBehavior<GetStoredCatalogQuery, StoredCatalog>>(new Late<GetStoredCatalogQuery, StoredCatalog>(q => q.Filter == hiding, release.Task));
        _ui.Services.AddSingleton<IPipelineBehavior<GetEndpointCatalogQuery, EndpointCatalog>>(new Late<GetEndpointCatalogQuery, EndpointCatalog>(q => q.Filter == hiding, release.Task));
        var overview = Overview(hiding, []);
        var stored = _ui.Render<InformationExplorer>(p => p.Add(e => e.Graph, _shop.Graph).Add(e => e.Filter, hiding));
        var endpoints = _ui.Render<EndpointExplorer>(p => p.Add(e => e.Graph, _shop.Graph).Add(e => e.Filter, hiding));
        // Switching each component to no filter issues new queries, which finish while the first
        // ones are still held.
        overview.Render(p => p.Add(o => o.Filter, GraphFilter.None));
        stored.Render(p => p.Add(e => e.Filter, GraphFilter.None));
        endpoints.Render(p => p.Add(e => e.Filter, GraphFilter.None));
        IRenderedComponent<Microsoft.AspNetCore.Components.IComponent>[] pages = [overview, stored, endpoints];
        string[] shown = ["Place an order", "Order", "Place an order"];
        for (var i = 0; i < 3; i++) pages[i].WaitForAssertion(() => Assert.Contains(shown[i], pages[i].Markup), TimeSpan.FromSeconds(30));

        // Render counts are taken before the release, so the waits below can tell when the stale
        // results have been delivered.
        var renders = pages.Select(p => p.RenderCount).ToList();
        // Releasing lets the queries for the earlier filter finish last. Each page must render
        // again and still show its current content rather than the empty result.
        release.SetResult();
        for (var i = 0; i < 3; i++)
        {
            pages[i].WaitForState(() => pages[i].RenderCount > renders[i], TimeSpan.FromSeconds(30));
            Assert.Contains(shown[i], pages[i].Markup);
        }
    }

    /// <summary>Holds the queries it is given until released, so they finish after later ones.</summary>
    sealed class Late<TRequest, TResponse>(Func<TRequest, bool> held, Task release) : IPipelineBehavior<TRequest, TResponse> where TRequest : notnull
    {
        public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
        {
            // Only requests matching the predicate wait for the release; the rest are passed to
            // the next handler at once.
            if (held(request)) await release;
            return await next();
        }
    }

    [Fact]
    public async Task A_save_that_names_no_thing_changes_what_the_story_sets_around_it_and_an_action_s_own_sets_count()
    {
        // tests/Library: controller actions on EF Core that find a loan or add one, set its details and SaveChangesAsync().
        var library = Path.GetFullPath(Path.Combine(SampleShopFixture.SamplePath, "..", "..", "..", "tests", "Library", "Library.slnx"));
        var graph = (await new MsBuildSolutionAnalyzer().AnalyseAsync(library, null, CancellationToken.None)).Graph;
        var stored = await Mediator.Send(new GetStoredCatalogQuery(graph, GraphFilter.None));
        var loan = Assert.Single(stored.Things, t => t.Id == "T:Library.Loan");

        // Uses are keyed by endpoint title; ToDictionary throws if two uses share a title.
        var uses = loan.Uses.ToDictionary(u => u.Endpoint.Title);
        var takeBack = uses["Takes a book back"];
        // Taking a book back reads a loan and updates it. The save does not name the loan, so the
        // change is inferred rather than certain.
        Assert.Equal((true, DataAccess.Read | DataAccess.Update, Certainty.Inferred), (takeBack.Alters, takeBack.Access, takeBack.Certainty));
        Assert.Equal(["ReturnedAt"], takeBack.SetsParts);
        // Lending adds the loan, which the code names, so this use is certain.
        Assert.Equal(Certainty.Certain, uses["Lends a book"].Certainty);
        Assert.Equal(["Book", "Borrower", "LentAt"], uses["Lends a book"].SetsParts);
        // Lending also hands the loan to the background work that sets when it is due; it changes the loan itself.
        Assert.Equal(["DueAt"], uses["Sets when each new loan is due"].SetsParts);
        Assert.Empty(loan.Starters);
        // Three changers in all, counted across endpoints and background work: lending, taking
        // back and setting the due date.
        Assert.Equal(3, loan.ChangedBy + loan.ChangedByBackground);
    }
}
