using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Analysis;

/// <summary>What is known about a project before its code is read.</summary>
public sealed record ProjectMetadata(string Name)
{
    public string? FilePath { get; init; }
    /// <summary>Names of the referenced projects; each equals that project's <see cref="Name"/>.</summary>
    public IReadOnlyList<string>? ProjectReferences { get; init; }
    public IReadOnlyList<PackageReference>? Packages { get; init; }
    public string? TargetFramework { get; init; }
    public bool IsExecutable { get; init; }
}

public sealed record PackageReference(string Name, string? Version);

/// <summary>The outcome of reading a codebase. Graph is never null: empty when nothing could be read.</summary>
public sealed record AnalysisResult(CodeGraph Graph, IReadOnlyList<AnalysisDiagnostic> Diagnostics, TimeSpan Elapsed)
{
    /// <summary>Null when no cache was used.</summary>
    public AnalysisCache? Cache { get; init; }
}

/// <summary>How much of an analysis came from the per-project cache.</summary>
public sealed record AnalysisCache(bool Enabled, bool FullyCached, int ProjectsAnalysed, int ProjectsReused);

/// <summary>One progress report; counts are running totals.</summary>
public sealed record AnalysisProgress(AnalysisStage Stage)
{
    public int EndpointsFound { get; init; }
    public int BackgroundFound { get; init; }
    public int? ThingsFound { get; init; }
    public string? Project { get; init; }
    /// <summary>One-based.</summary>
    public int ProjectIndex { get; init; }
    public int ProjectCount { get; init; }
}

/// <summary>The stages in the order they run; the progress screen compares them.</summary>
public enum AnalysisStage
{
    TakingStock,
    FindingTools,
    Preparing,
    Opening,
    Working,
    Understanding,
    Tracing,
    WritingStories,
    Insights,
    Finalising,
}

public sealed record AnalysisDiagnostic(DiagnosticSeverity Severity, string Message, string? Project = null);

public enum DiagnosticSeverity
{
    Error,
    Warning,
    Info,
}

/// <summary>Reads a .sln, .slnx or .csproj into a graph.</summary>
public interface ISolutionAnalyzer
{
    Task<AnalysisResult> AnalyseAsync(string path, IProgress<AnalysisProgress>? progress, CancellationToken cancellationToken);
}
