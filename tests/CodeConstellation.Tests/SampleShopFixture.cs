using CodeConstellation.Analysis;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Tests;

[CollectionDefinition("SampleShop")]
public sealed class SampleShopCollection : ICollectionFixture<SampleShopFixture>;

/// <summary>The bundled sample, read once per test run by the real analyzer.</summary>
public sealed class SampleShopFixture
{
    public SampleShopFixture() =>
        Result = Task.Run(() => new MsBuildSolutionAnalyzer().AnalyseAsync(SamplePath, null, CancellationToken.None)).GetAwaiter().GetResult();

    public AnalysisResult Result { get; }

    public CodeGraph Graph => Result.Graph;

    /// <summary>samples/SampleShop/SampleShop.sln, found by walking up from the test's own folder.</summary>
    public static string SamplePath { get; } = Find(new DirectoryInfo(AppContext.BaseDirectory));

    static string Find(DirectoryInfo? folder) =>
        folder is null ? throw new FileNotFoundException("samples/SampleShop/SampleShop.sln is not above " + AppContext.BaseDirectory)
        : Path.Combine(folder.FullName, "samples", "SampleShop", "SampleShop.sln") is var path && File.Exists(path) ? path
        : Find(folder.Parent);
}
