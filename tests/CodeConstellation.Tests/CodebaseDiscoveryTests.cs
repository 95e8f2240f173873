/*
 * Checks which solution or project files CodebaseDiscovery offers for a folder. Each test instance
 * gets a fresh temporary directory, which Touch fills with empty files and Dispose deletes.
 */
using CodeConstellation.Analysis;
using CodeConstellation.Core.Discovery;

namespace CodeConstellation.Tests;

public sealed class CodebaseDiscoveryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cc-discovery-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Touch(string relative)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void A_folder_with_solutions_and_loose_projects_offers_only_the_solutions_shallowest_first()
    {
        // Files under bin and under a dot-folder are planted so the test shows they are skipped,
        // and the loose project is left out because solutions exist.
        string deep = Touch("src/Tools/Tools.sln");
        string top = Touch("App.slnx");
        Touch("src/Web/Web.csproj");
        Touch("bin/Old.sln");
        Touch(".hidden/Secret.sln");

        IReadOnlyList<CodebaseCandidate> found = new CodebaseDiscovery().Discover(_root);

        // Shallowest first: App.slnx at the root comes before src/Tools/Tools.sln.
        Assert.Equal([top, deep], found.Select(c => c.Path));
        Assert.All(found, c => Assert.Equal(CandidateKind.Solution, c.Kind));
        // The candidate's name is the file name without its extension.
        Assert.Equal("App", found[0].Name);
    }

    [Fact]
    public void Without_a_solution_the_projects_are_offered()
    {
        string project = Touch("Web/Web.csproj");

        CodebaseCandidate only = Assert.Single(new CodebaseDiscovery().Discover(_root));

        Assert.Equal((project, CandidateKind.Project), (only.Path, only.Kind));
    }

    [Fact]
    public void An_empty_or_missing_folder_offers_nothing()
    {
        Touch("readme.txt");

        Assert.Empty(new CodebaseDiscovery().Discover(_root));
        // A path that does not exist gives an empty list rather than an exception.
        Assert.Empty(new CodebaseDiscovery().Discover(Path.Combine(_root, "missing")));
    }
}
