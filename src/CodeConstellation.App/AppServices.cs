/*
 * Registers everything the app needs in one extension: MediatR handlers, the analysis services,
 * the launch options, three JSON stores sharing one data folder, process-wide helpers as
 * singletons and per-circuit state as scoped services.
 */
using CodeConstellation.Analysis;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Storage;

namespace CodeConstellation.App;

public static class AppServices
{
    /// <summary>Everything the app runs on, with its data (settings, recents, rules) in <paramref name="dataFolder"/>.</summary>
    public static IServiceCollection AddCodeConstellation(this IServiceCollection services, LaunchOptions launch, string dataFolder)
    {
        // Handlers are found by scanning the assembly that holds AppState.
        services.AddMediatR(c => c.RegisterServicesFromAssemblyContaining<AppState>());
        services.AddAnalysis();
        // The stores are created here, once, around dataFolder. AppState, the preferences and the
        // interop helpers are scoped, so each browser circuit gets its own.
        return services
            .AddSingleton(launch)
            .AddSingleton<ISettingsStore>(new JsonSettingsStore(dataFolder))
            .AddSingleton<IRecentStore>(new JsonRecentStore(dataFolder))
            .AddSingleton<IRuleStore>(new JsonRuleStore(dataFolder))
            .AddSingleton<StoryCache>()
            .AddSingleton<EditorLauncher>()
            .AddSingleton<FilePicker>()
            .AddScoped<AppState>()
            .AddScoped<ReaderPreferences>()
            .AddScoped<GraphInterop>()
            .AddScoped<ShareInterop>();
    }
}
