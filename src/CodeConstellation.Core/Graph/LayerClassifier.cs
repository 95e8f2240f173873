namespace CodeConstellation.Core.Graph;

/// <summary>
/// A project's architectural layer, guessed from its name: Domain, Application, Infrastructure, Presentation,
/// Tests or Other (the names <c>ArchitectureRules.Layers</c> lists). The last name segment that says something decides.
/// </summary>
public static class LayerClassifier
{
    static readonly (string Layer, string[] Words)[] Table =
    [
        ("Domain", ["Domain", "Core", "Model", "Models", "Entities", "Contracts", "Abstractions"]),
        ("Application", ["Application", "Services", "UseCases", "Features", "Handlers"]),
        ("Infrastructure", ["Infrastructure", "Persistence", "Data", "DataAccess", "Storage", "Integration", "Integrations"]),
        ("Presentation", ["Web", "Api", "WebApi", "App", "UI", "Host", "Server", "Client", "Blazor", "Mvc", "Site", "Cli"]),
    ];

    /// <summary>A name ending in Tests, Test or Specs, as a whole or in one of its dotted segments.</summary>
    public static bool LooksLikeTestProject(string projectName) =>
        projectName.Split('.').Any(s => s.EndsWith("Tests", StringComparison.Ordinal) || s.EndsWith("Test", StringComparison.Ordinal)
            || s.EndsWith("Specs", StringComparison.Ordinal));

    public static string Classify(string projectName, bool isExecutable, bool isTest)
    {
        if (isTest) return "Tests";
        foreach (var segment in projectName.Split('.').Reverse())
            foreach (var (layer, words) in Table)
                if (words.Contains(segment, StringComparer.OrdinalIgnoreCase))
                    return layer;
        return isExecutable ? "Presentation" : "Other";
    }
}
