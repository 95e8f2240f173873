/*
 * Starts the app's full service registration again and again on one temporary data folder to check
 * what lasts across a restart: recents, reader preferences, drawing mode, editor choice and
 * architecture rules. It also drives AppState through opening a missing path, a folder, the sample
 * and a refresh. Each Start builds a new provider that is kept for disposal; tests can replace the
 * file picker or editor launcher through the change callback.
 */
using CodeConstellation.App;
using CodeConstellation.App.Features.Codebases;
using CodeConstellation.App.Features.Editors;
using CodeConstellation.App.Features.Insights;
using CodeConstellation.App.Services;
using CodeConstellation.App.State;
using CodeConstellation.Core.Editors;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Storage;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Tests;

public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// A new temporary root per test instance, so no test sees another's data.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cc-shell-").FullName;
    private readonly List<ServiceProvider> _apps = [];

    private string Data => Path.Combine(_root, "data");

    public void Dispose()
    {
        // Every provider started is disposed before the root folder is removed.
        _apps.ForEach(a => a.Dispose());
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>A fresh start of the app on the same data folder, as after a restart.</summary>
    private IServiceProvider Start(Action<IServiceCollection>? change = null)
    {
        var services = new ServiceCollection().AddCodeConstellation(new LaunchOptions(null), Data);
        // Runs after the app's registrations, so a singleton added here is the one resolved.
        change?.Invoke(services);
        var app = services.BuildServiceProvider();
        _apps.Add(app);
        // Services come from a scope so scoped ones resolve too.
        return app.CreateScope().ServiceProvider;
    }

    /// <summary>
    /// The picker hands back the given path instead of asking.
    /// </summary>
    private AppState StateWith(string? picked) =>
        Start(s => s.AddSingleton<FilePicker>(new Picker(picked))).GetRequiredService<AppState>();

    private string Touch(string relative)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An empty file is enough; only its path and existence are used.
        File.WriteAllText(path, "");
        return path;
    }

    private sealed class Picker(string? chosen) : FilePicker
    {
        /// <summary>
        /// Skips whatever the picker runs and returns the fixed choice.
        /// </summary>
        protected override string? Run(params string[] args) => chosen;
    }

    [Fact]
    public async Task Recents_list_what_was_opened_keep_a_pin_on_top_drop_a_removed_one_and_mark_a_moved_one()
    {
        string a = Touch("A/A.sln"), b = Touch("B/B.csproj");
        var app = Start();
        await app.GetRequiredService<IRecentStore>().TouchAsync(a);
        await app.GetRequiredService<IRecentStore>().TouchAsync(b);
        var mediator = app.GetRequiredService<IMediator>();
        // The last one touched is listed first.
        Assert.Equal([b, a], (await mediator.Send(new GetRecentsQuery())).Select(r => r.Entry.Path));
        await mediator.Send(new SetRecentPinnedCommand(a, true));

        mediator = Start().GetRequiredService<IMediator>();
        var recents = await mediator.Send(new GetRecentsQuery());
        // After a restart the pin lasts and lifts A above the newer B; each name is the file name
        // without its extension.
        Assert.Equal([(a, "A", true), (b, "B", false)], recents.Select(r => (r.Entry.Path, r.Entry.Name, r.Entry.Pinned)));

        await mediator.Send(new RemoveRecentCommand(b));
        File.Move(a, a + ".moved");
        var left = Assert.Single(await mediator.Send(new GetRecentsQuery()));
        // The moved entry stays listed but is marked as missing.
        Assert.False(left.Exists);
    }

    [Fact]
    public async Task Technical_mode_and_the_last_map_hold_after_a_restart_but_a_3D_or_anchored_map_is_not_remembered()
    {
        var preferences = Start().GetRequiredService<ReaderPreferences>();
        await preferences.LoadAsync();
        Assert.False(preferences.Technical);
        await preferences.SetTechnicalAsync(true);
        await preferences.SetLastMapAsync(ViewKind.Types);
        // Galaxy and Focus are set last but not kept, so Types stays the last map.
        await preferences.SetLastMapAsync(ViewKind.Galaxy);
        await preferences.SetLastMapAsync(ViewKind.Focus);
        await preferences.DismissSampleNoteAsync();

        var again = Start().GetRequiredService<ReaderPreferences>();
        await again.LoadAsync();
        Assert.Equal((true, true, ViewKind.Types), (again.Technical, again.SampleNoteDismissed, again.LastMap));
    }

    [Fact]
    public async Task The_drawing_mode_holds_after_a_restart()
    {
        // Set on one start and read on another.
        await Start().GetRequiredService<IMediator>().Send(new SetRenderModeCommand(true));

        Assert.True(await Start().GetRequiredService<IMediator>().Send(new GetRenderModeQuery()));
    }

    [Fact]
    public async Task Editors_are_found_on_the_path_in_order_and_the_saved_choice_is_selected()
    {
        // Empty files named like editor programs stand in for installed editors in this folder.
        string bin = Path.GetDirectoryName(Touch("bin/devenv"))!;
        Touch("bin/code");
        var mediator = Start(s => s.AddSingleton(new EditorLauncher(bin))).GetRequiredService<IMediator>();

        var options = await mediator.Send(new GetEditorsQuery());
        // VS Code comes before Visual Studio, and with nothing saved it is the selected one.
        Assert.Equal([EditorKind.VsCode, EditorKind.VisualStudio], options.Available.Select(e => e.Kind));
        Assert.Equal(EditorKind.VsCode, options.Selected?.Kind);

        await mediator.Send(new SetEditorCommand(EditorKind.VisualStudio));
        Assert.Equal(EditorKind.VisualStudio, (await mediator.Send(new GetEditorsQuery())).Selected?.Kind);
    }

    [Fact]
    public async Task Without_an_editor_on_the_path_open_in_editor_says_so()
    {
        // A search folder with nothing in it, so no editor is found.
        string empty = Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName;
        var mediator = Start(s => s.AddSingleton(new EditorLauncher(empty))).GetRequiredService<IMediator>();

        Assert.Equal(
            "No supported editor was found (VS Code, Rider or Visual Studio).",
            await mediator.Send(new OpenInEditorCommand(Touch("A.cs"), 3)));
    }

    [Fact]
    public async Task Rules_are_kept_per_codebase_and_reset_to_the_defaults()
    {
        string shop = Touch("Shop/Shop.sln");
        ArchitectureRule[] mine = [new("Web", "Data")];
        // A null reply means the rules were saved.
        Assert.Null(await Start().GetRequiredService<IMediator>().Send(new SaveRulesCommand(shop, mine)));

        var mediator = Start().GetRequiredService<IMediator>();
        Assert.Equal(mine, (await mediator.Send(new GetRulesQuery(shop))).Rules);
        // A codebase with no saved rules gets the defaults.
        Assert.Equal(ArchitectureRules.Defaults, (await mediator.Send(new GetRulesQuery(Touch("B/B.sln")))).Rules);

        await mediator.Send(new ResetRulesCommand(shop));
        Assert.Equal(ArchitectureRules.Defaults, (await mediator.Send(new GetRulesQuery(shop))).Rules);
    }

    [Fact]
    public async Task An_unreadable_rules_file_gives_the_defaults_and_says_why()
    {
        Directory.CreateDirectory(Data);
        // Malformed rules file in the data folder.
        File.WriteAllText(Path.Combine(Data, "rules.json"), "{ not json");

        var set = await Start().GetRequiredService<IMediator>().Send(new GetRulesQuery(Touch("Shop/Shop.sln")));

        Assert.Equal(ArchitectureRules.Defaults, set.Rules);
        Assert.StartsWith("The saved architecture rules could not be read", set.Error);
    }

    [Fact]
    public async Task Opening_a_missing_path_stays_on_welcome_with_an_error_that_dismiss_clears()
    {
        var state = StateWith(null);
        // The picker is not used; the path itself does not exist.
        await state.OpenAsync(Path.Combine(_root, "Gone.sln"));

        Assert.Equal(Screen.Welcome, state.Screen);
        Assert.Contains("Gone.sln could not be found", state.Error);
        state.DismissError();
        Assert.Null(state.Error);
    }

    [Fact]
    public async Task A_folder_without_a_codebase_is_an_error_and_one_with_several_offers_them_all()
    {
        var none = StateWith(Directory.CreateDirectory(Path.Combine(_root, "none")).FullName);
        await none.OpenFolderDialogAsync();
        Assert.StartsWith("No solution or project file was found", none.Error);

        string a = Touch("two/A.sln"), b = Touch("two/B.slnx");
        var two = StateWith(Path.GetDirectoryName(a));
        await two.OpenFolderDialogAsync();
        // Both .sln and .slnx count, and the candidates are sorted before comparing so their order
        // does not matter.
        Assert.Equal([a, b], two.Candidates!.Select(c => c.Path).Order(StringComparer.Ordinal));
        Assert.Equal((Screen.Welcome, null), (two.Screen, two.Error));
    }

    [Fact]
    public async Task A_folder_with_one_codebase_starts_reading_it_and_cancel_returns_to_welcome()
    {
        string project = Touch("one/Web/Web.csproj");
        var state = StateWith(Path.Combine(_root, "one"));
        var reading = new List<string?>();
        // Cancels on the first Analysing change, so the test sees which path the read began on.
        state.Changed += () =>
        {
            if (state.Screen != Screen.Analysing)
                return;
            reading.Add(state.RootPath);
            state.Cancel();
        };

        await state.OpenFolderDialogAsync();

        // The single project found is opened straight away.
        Assert.Equal([project], reading);
        Assert.Equal((Screen.Welcome, null, null), (state.Screen, state.Result, state.Error));
    }

    [Fact]
    public async Task The_sample_opens_into_the_workspace_on_its_story_and_is_listed_in_recents()
    {
        var app = Start();
        var state = app.GetRequiredService<AppState>();

        await state.OpenSampleAsync();

        Assert.Equal(Screen.Workspace, state.Screen);
        Assert.NotEmpty(state.Result!.Graph.Projects);
        // The start intent is handed out once; the next take gets None.
        Assert.Equal(StartIntent.SampleStory, state.TakeStartIntent());
        Assert.Equal(StartIntent.None, state.TakeStartIntent());
        var recent = Assert.Single(await app.GetRequiredService<IMediator>().Send(new GetRecentsQuery()));
        Assert.Equal(state.RootPath, recent.Entry.Path);

        // Closing goes back to Welcome and drops the result.
        state.Close();
        Assert.Equal((Screen.Welcome, null), (state.Screen, state.Result));
    }

    [Fact]
    public async Task Reading_again_a_codebase_that_has_gone_keeps_the_workspace_and_warns_until_dismissed()
    {
        // A copy of the sample's solution and sources, without what its builds left.
        string sample = Path.GetDirectoryName(SampleShopFixture.SamplePath)!, copy = Path.Combine(_root, "shop");
        Directory.CreateDirectory(Path.Combine(copy, "SampleShop"));
        // Only the files directly in the sample folder and its SampleShop folder are copied, not
        // their subfolders.
        foreach (var file in Directory.GetFiles(sample).Concat(Directory.GetFiles(Path.Combine(sample, "SampleShop"))))
            File.Copy(file, Path.Combine(copy, Path.GetRelativePath(sample, file)));
        var state = StateWith(null);
        await state.OpenAsync(Path.Combine(copy, "SampleShop.sln"));
        var shown = state.Result;

        // Removes the copied solution that was opened.
        File.Delete(state.RootPath!);
        await state.RefreshAsync();

        // The workspace and the result shown before stay, and the refresh has finished.
        Assert.Equal((Screen.Workspace, shown, false), (state.Screen, state.Result, state.IsRefreshing));
        Assert.Contains("SampleShop.sln could not be found", state.RefreshError);
        state.DismissRefreshError();
        Assert.Null(state.RefreshError);
    }
}
