/*
 * Renders the navigation, endpoint explorer and details panel components in bUnit against the
 * sample shop graph. The services come from the app's own registration, and each test instance
 * gets its own temporary data folder. The tests click the top navigation pill and the
 * technical-names switch and check that the switch is saved. They step through the order-placement
 * story to a refusal and back, re-render the explorer while its list loads, and read the relation
 * rows of the details panel.
 */
using Bunit;
using CodeConstellation.App;
using CodeConstellation.App.Components;
using CodeConstellation.App.Components.Endpoints;
using CodeConstellation.App.Components.Navigation;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Tests;

[Collection("SampleShop")]
public sealed class ComponentTests : IAsyncLifetime
{
    private readonly string _data = Directory.CreateTempSubdirectory("cc-components-").FullName;
    private readonly BunitContext _ui = new();
    private readonly SampleShopFixture _sample;

    public ComponentTests(SampleShopFixture sample)
    {
        _sample = sample;
        _ui.Services.AddCodeConstellation(new LaunchOptions(null), _data);
        _ui.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _ui.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    /// <summary>
    /// Renders PlaceNav on the given place and appends every place the user picks to the caller's
    /// list; the diagnostics count defaults to zero.
    /// </summary>
    private IRenderedComponent<PlaceNav> Nav(Place place, List<Place> picked, int diagnostics = 0) => _ui.Render<PlaceNav>(p => p
        .Add(n => n.SolutionName, "Shop")
        .Add(n => n.Place, place)
        .Add(n => n.DiagnosticsCount, diagnostics)
        .Add(n => n.OnPlace, picked.Add));

    [Fact]
    public void The_top_pill_switches_places_and_marks_the_current_one()
    {
        List<Place> picked = [];
        var nav = Nav(Place.Overview, picked);

        // The current place is the element marked aria-current=page.
        Assert.Equal("Overview", nav.Find("[aria-current=page]").TextContent.Trim());
        nav.FindAll("button").Single(b => b.TextContent.Trim() == "What it keeps").Click();
        Assert.Equal([Place.Keeps], picked);
        // Insights belong to the maps; diagnostics are always at hand, counted when there are some.
        Assert.DoesNotContain("Insights", nav.Markup);
        nav.FindAll("button").Single(b => b.TextContent.Trim() == "Diagnostics");

        nav = Nav(Place.Built, picked, diagnostics: 2);
        Assert.Contains("Insights", nav.Markup);
        // The pattern allows any whitespace between the label and the count, so the button must
        // read Diagnostics followed only by 2.
        Assert.Matches(@"^Diagnostics\s+2$", nav.FindAll("button").Single(b => b.TextContent.Contains("Diagnostics")).TextContent.Trim());
    }

    [Fact]
    public async Task The_technical_switch_shows_code_names_and_is_remembered()
    {
        var nav = Nav(Place.Overview, []);
        // The click is awaited so the preference is saved before the assertions run.
        await nav.Find("[role=switch]").ClickAsync(new());

        Assert.True(_ui.Services.GetRequiredService<ReaderPreferences>().Technical);
        Assert.Equal("true", nav.Find("[role=switch]").GetAttribute("aria-checked"));
        // A new ReaderPreferences on the same mediator loads the saved value, which shows the
        // setting was stored and not only kept in memory.
        var later = new ReaderPreferences(_ui.Services.GetRequiredService<IMediator>());
        await later.LoadAsync();
        Assert.True(later.Technical);
    }

    [Fact]
    public async Task Walking_through_placing_an_order_offers_the_way_on_first_and_ends_on_a_refusal()
    {
        var catalog = await _ui.Services.GetRequiredService<IMediator>().Send(new GetEndpointCatalogQuery(_sample.Graph, GraphFilter.None));
        // The entry is found by route and action, so the test does not depend on the shape of its
        // id.
        var order = catalog.Groups.SelectMany(g => g.Entries).Single(e => e.Route == "/orders" && e.Action == EndpointAction.Create);
        // OpenId with OpenRequest 1 asks the explorer to open that endpoint's story when it
        // renders.
        var story = _ui.Render<EndpointExplorer>(p => p
            .Add(e => e.Graph, _sample.Graph)
            .Add(e => e.Filter, GraphFilter.None)
            .Add(e => e.OpenId, order.Id)
            .Add(e => e.OpenRequest, 1));
        story.WaitForAssertion(() => Assert.Contains("Walk through it", story.Markup), TimeSpan.FromSeconds(10));
        AngleSharp.Dom.IElement Button(string text) => story.FindAll("button").First(b => b.TextContent.Trim() == text);
        // The choices are the buttons inside the group labelled Where next.
        IReadOnlyList<AngleSharp.Dom.IElement> Choices() => story.FindAll("[aria-label='Where next'] button");

        Button("Walk through it").Click();
        // After pausing, only the choice clicks below move the walk-through on.
        Button("Pause").Click();
        // Straight on from the request to the first decision: the input check.
        for (var guard = 0; Choices().Count == 1 && guard < 10; guard++) Choices()[0].Click();
        Assert.Equal(2, Choices().Count);

        // The way on stays in the lane and comes first; the other is the refusal, where the story ends.
        Choices()[1].Click();
        Assert.Contains("The end of the story", story.Markup);
        // Back returns to the fork, where the first choice continues the story.
        Button("Back").Click();
        Choices()[0].Click();
        Assert.NotEmpty(Choices());
    }

    [Fact]
    public void The_sample_story_opens_each_time_though_the_workspace_renders_again_while_the_list_loads()
    {
        const string order = "E:POST /orders";
        // Opened twice in one app, as after Close and "See it on the sample" again: each time the workspace renders
        // the explorer again before its list of endpoints has been read.
        for (var open = 1; open <= 2; open++)
        {
            // One local builder gives both renders identical parameters.
            void Parameters(ComponentParameterCollectionBuilder<EndpointExplorer> p) => p
                .Add(e => e.Graph, _sample.Graph).Add(e => e.Filter, GraphFilter.None).Add(e => e.OpenId, order).Add(e => e.OpenRequest, 1);
            var story = _ui.Render<EndpointExplorer>(Parameters);
            // The second render repeats the same parameters before the list of endpoints has been
            // read.
            story.Render(Parameters);
            story.WaitForAssertion(() => Assert.Contains("Walk through it", story.Markup), TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public void Relation_rows_read_the_maps_names_for_what_the_analysis_found()
    {
        var catalog = _sample.Graph.Nodes.Single(n => n.Id == "T:SampleShop.Products.ProductCatalog");
        // The slice is empty, so the rows come from the graph alone.
        var details = _ui.Render<DetailsPanel>(p => p
            .Add(d => d.Node, catalog)
            .Add(d => d.Graph, _sample.Graph)
            .Add(d => d.Slice, new GraphSlice(ViewKind.Types, [], [], [], [], [])));

        // In each row, the span holds the related name and .text-label holds the relation's label.
        var rows = details.FindAll("li button").Select(b => (b.QuerySelector("span")!.TextContent, b.QuerySelector(".text-label")!.TextContent)).ToList();
        // The catalog is injected into the controller and the background work, and uses the product.
        Assert.Contains(("ProductsController", "Injected"), rows);
        Assert.Contains(("StockRefresher", "Injected"), rows);
        Assert.Contains(("Product", "Uses"), rows);
        // No label may parse as the References or TypeReference edge kinds.
        Assert.DoesNotContain(rows, r => Enum.TryParse<EdgeKind>(r.Item2, out var kind) && kind is EdgeKind.References or EdgeKind.TypeReference);
    }
}
