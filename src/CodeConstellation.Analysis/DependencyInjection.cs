/*
 * Registers the analysis implementations as singletons in a Microsoft dependency injection
 * container, so each contract resolves to one shared instance for the application's lifetime.
 */
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Discovery;
using CodeConstellation.Core.Source;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Analysis;

/// <summary>
/// AddAnalysis returns the collection it was given, so callers can chain further registrations
/// after it.
/// </summary>
public static class DependencyInjection
{
    /// <summary>Registers the analysis implementations behind the contracts in <c>CodeConstellation.Core</c>.</summary>
    public static IServiceCollection AddAnalysis(this IServiceCollection services) => services
        .AddSingleton<ISolutionAnalyzer, MsBuildSolutionAnalyzer>()
        .AddSingleton<ICodebaseDiscovery, CodebaseDiscovery>()
        .AddSingleton<ISourcePreviewProvider, RoslynSourcePreviewProvider>();
}
