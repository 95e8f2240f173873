using Bunit;
using CodeConstellation.App;
using CodeConstellation.App.Components.Endpoints;
using CodeConstellation.App.Components.Navigation;
using CodeConstellation.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Tests;

public sealed class ComponentTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("cc-components-").FullName;
    private readonly BunitContext _ui = new();

    public ComponentTests()
    {
        _ui.Services.AddCodeConstellation(new LaunchOptions(null), _data);
        _ui.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public void Dispose()
    {
        _ui.Dispose();
        Directory.Delete(_data, recursive: true);
    }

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

        Assert.Equal("Overview", nav.Find("[aria-current=page]").TextContent.Trim());
        nav.FindAll("button").Single(b => b.TextContent.Trim() == "What it keeps").Click();
        Assert.Equal([Place.Keeps], picked);
        // Insights belong to the maps; diagnostics are always at hand, counted when there are some.
        Assert.DoesNotContain("Insights", nav.Markup);
        nav.FindAll("button").Single(b => b.TextContent.Trim() == "Diagnostics");

        nav = Nav(Place.Built, picked, diagnostics: 2);
        Assert.Contains("Insights", nav.Markup);
        Assert.Matches(@"^Diagnostics\s+2$", nav.FindAll("button").Single(b => b.TextContent.Contains("Diagnostics")).TextContent.Trim());
    }

    [Fact]
    public async Task The_technical_switch_shows_code_names_and_is_remembered()
    {
        var nav = Nav(Place.Overview, []);
        await nav.Find("[role=switch]").ClickAsync(new());

        Assert.True(_ui.Services.GetRequiredService<ReaderPreferences>().Technical);
        Assert.Equal("true", nav.Find("[role=switch]").GetAttribute("aria-checked"));
        var later = new ReaderPreferences(_ui.Services.GetRequiredService<MediatR.IMediator>());
        await later.LoadAsync();
        Assert.True(later.Technical);
    }

    [Fact]
    public void The_walkthrough_offers_its_choices_and_says_when_the_story_ends()
    {
        List<string> forward = [];
        var played = 0;
        var bar = _ui.Render<WalkthroughBar>(p => p
            .Add(b => b.Active, false)
            .Add(b => b.OnPlayPause, () => played++)
            .Add(b => b.OnForward, forward.Add));
        bar.Find("button").Click();
        Assert.Equal(1, played);

        bar.Render(p => p
            .Add(b => b.Active, true)
            .Add(b => b.Caption, "Is the order valid?")
            .Add(b => b.Choices, [new("ok", "When it is valid"), new("bad", "Otherwise")]));
        Assert.True(bar.Find("[title='Back a step']").HasAttribute("disabled"));
        bar.FindAll("[role=group] button").Single(b => b.TextContent.Contains("Otherwise")).Click();
        Assert.Equal(["bad"], forward);

        bar.Render(p => p.Add(b => b.Choices, []));
        Assert.Contains("The end of the story", bar.Markup);
    }
}
