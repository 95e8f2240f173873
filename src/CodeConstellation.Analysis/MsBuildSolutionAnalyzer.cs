/*
 * Turns a solution or project file into a code graph, always returning a result with a graph, a
 * diagnostic list and the elapsed time. Each AnalyseAsync call makes its own Run, which collects
 * diagnostics and endpoint and background counts and passes each stage to the progress sink.
 * RestoreAsync and ReadAsync are only reached once RegisterSdk has succeeded. Workspace load
 * failures are gathered under a lock while loading. After the projects are read, each failure is
 * given to the project whose file path it mentions.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Graph;
using Microsoft.Build.Locator;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using Severity = CodeConstellation.Core.Analysis.DiagnosticSeverity;

namespace CodeConstellation.Analysis;

/// <summary>
/// Reads a .sln, .slnx or .csproj: restores it, opens it with MSBuildWorkspace and builds one fragment per C# project
/// (a multi-targeted project once), then the graph. Problems come back as diagnostics; only cancellation throws.
/// No per-run state is kept in fields: one instance serves every run.
/// </summary>
internal sealed partial class MsBuildSolutionAnalyzer : ISolutionAnalyzer
{
    /// <summary>
    /// IsRegistered and RegisterDefaults are two separate steps, so a static gate keeps concurrent
    /// runs from registering twice.
    /// </summary>
    static readonly Lock RegisterGate = new();

    public async Task<AnalysisResult> AnalyseAsync(string path, IProgress<AnalysisProgress>? progress, CancellationToken cancellationToken)
    {
        // The clock covers every path, including the early failures, and its elapsed time goes
        // into the result.
        var clock = Stopwatch.StartNew();
        var run = new Run(progress);
        // Made absolute once, so the restore's working directory, the messages and the graph all
        // use the same path.
        path = Path.GetFullPath(path);
        run.Report(AnalysisStage.TakingStock);
        CodeGraph? graph = null;
        if (!File.Exists(path))
            run.Add(Severity.Error, $"There is no file at {path}.");
        else
        {
            run.Report(AnalysisStage.FindingTools);
            // Without a registered SDK, ReadAsync must not run, because it touches MSBuild
            // workspace types.
            if (RegisterSdk(run))
            {
                run.Report(AnalysisStage.Preparing);
                // A failed restore only adds a warning, and reading still goes ahead.
                await RestoreAsync(path, run, cancellationToken);
                run.Report(AnalysisStage.Opening);
                graph = await ReadAsync(path, run, cancellationToken);
            }
        }
        // If the file is missing, no SDK was found or the open failed, an empty graph for the path
        // is assembled, so callers never get null.
        graph ??= GraphAssembler.Assemble(path, []);
        run.Report(AnalysisStage.WritingStories);
        // Diagnostics keep the order in which they were added, with repeats removed as far as
        // AnalysisDiagnostic's equality treats them as equal.
        return new AnalysisResult(graph, run.Diagnostics.Distinct().ToList(), clock.Elapsed);
    }

    /// <summary>Registers the newest .NET SDK's MSBuild once per process.</summary>
    static bool RegisterSdk(Run run)
    {
        lock (RegisterGate)
        {
            try
            {
                // Registering a second time would throw, so an earlier registration, by this run
                // or another, also counts as success.
                if (!MSBuildLocator.IsRegistered)
                    MSBuildLocator.RegisterDefaults();
                return true;
            }
            catch (InvalidOperationException e)
            {
                // RegisterDefaults throws this when it finds no SDK. Returning false keeps
                // AnalyseAsync from restoring or reading.
                run.Add(Severity.Error, "No .NET SDK was found to read the code with: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>Fetches what the code depends on; a failed restore is a warning, and the reading goes on.</summary>
    static async Task RestoreAsync(string path, Run run, CancellationToken cancellationToken)
    {
        // The path is passed as its own argument, so spaces in it need no quoting. The restore
        // runs in the file's folder.
        var start = new ProcessStartInfo("dotnet", ["restore", path])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path)!,
        };
        try
        {
            using var process = Process.Start(start)!;
            // Both streams are drained while the process runs, so a full pipe cannot stall it
            // while WaitForExitAsync waits.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errors = process.StandardError.ReadToEndAsync(cancellationToken);
            try { await process.WaitForExitAsync(cancellationToken); }
            catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }
            var text = await output + await errors;
            if (process.ExitCode != 0)
            {
                // Keeps up to three distinct trimmed lines containing ": error". For example, five
                // copies of one error line give a single reason.
                var why = text.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(": error", StringComparison.Ordinal)).Distinct().Take(3);
                run.Add(Severity.Warning, $"Fetching what the code depends on failed (dotnet restore exited with {process.ExitCode}); " +
                    "some links may be missing. " + string.Join(" ", why));
            }
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            run.Add(Severity.Warning, "Could not run dotnet restore: " + e.Message);
        }
    }

    /// <summary>Kept apart so no MSBuild or workspace type is touched before the SDK is registered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static async Task<CodeGraph?> ReadAsync(string path, Run run, CancellationToken cancellationToken)
    {
        // The workspace and the handler registration below are disposed when ReadAsync returns,
        // including on the failed-open path.
        using var workspace = MSBuildWorkspace.Create();
        var failures = new List<WorkspaceDiagnostic>();
        // The handler may be called from other threads during loading, so every access to the list
        // takes its lock.
        using var _ = workspace.RegisterWorkspaceFailedHandler(e => { lock (failures) failures.Add(e.Diagnostic); });

        Solution solution;
        try
        {
            // A .csproj, matched case-insensitively, is opened as a project and its Solution is
            // used. Any other extension is opened as a solution.
            solution = Path.GetExtension(path).Equals(".csproj", StringComparison.OrdinalIgnoreCase)
                ? (await workspace.OpenProjectAsync(path, cancellationToken: cancellationToken)).Solution
                : await workspace.OpenSolutionAsync(path, cancellationToken: cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The failures collected so far are reported with no project attached, followed by the
            // open error itself.
            AddFailures(run, failures, []);
            run.Add(Severity.Error, $"Could not open {Path.GetFileName(path)}: {e.Message}");
            return null;
        }

        // Multi-targeted projects load once per framework as "Name(tfm)"; the first of each file is read.
        var projects = solution.Projects
            .Where(p => p.FilePath is not null)
            .GroupBy(p => p.FilePath!, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(p => p.Name, StringComparer.Ordinal).First())
            .OrderBy(p => NameOf(p), StringComparer.Ordinal)
            .ToList();
        // Non-C# projects are reported before removal, because once they are removed their names
        // are gone.
        foreach (var skipped in projects.Where(p => p.Language != LanguageNames.CSharp))
            run.Add(Severity.Info, $"Only C# is read; this {skipped.Language} project was skipped.", NameOf(skipped));
        projects.RemoveAll(p => p.Language != LanguageNames.CSharp);

        // A project MSBuild could not load has no code to read: it stays in the graph, marked incomplete.
        HashSet<Project> unloaded;
        // A project counts as unloaded when a Failure-kind message contains its file path,
        // compared case-insensitively.
        lock (failures)
            unloaded = projects.Where(p => failures.Any(f => f.Kind == WorkspaceDiagnosticKind.Failure
                && f.Message.Contains(p.FilePath!, StringComparison.OrdinalIgnoreCase))).ToHashSet();
        var builder = new CodeGraphBuilder();
        for (var i = 0; i < projects.Count; i++)
        {
            var project = projects[i];
            var name = NameOf(project);
            // The index is 1-based: the third of five projects reports 3 of 5.
            run.Report(AnalysisStage.Working, name, i + 1, projects.Count);
            // An unloaded project is not compiled. A null compilation still yields a fragment, so
            // the project stays in the graph.
            var compilation = unloaded.Contains(project) ? null : await project.GetCompilationAsync(cancellationToken);
            // A null compilation is only reported for a project that did load; unloaded ones
            // already get their load failure.
            if (compilation is null && !unloaded.Contains(project))
                run.Add(Severity.Error, "The code of this project could not be compiled for reading.", name);

            run.Report(AnalysisStage.Understanding, name, i + 1, projects.Count);
            var fragment = ProjectFragmentBuilder.Build(compilation, Metadata(project, solution), cancellationToken);
            // Running totals, so the next progress reports show what has been found so far.
            run.Endpoints += fragment.Nodes.Count(n => n.Kind == NodeKind.Endpoint);
            run.Background += fragment.Nodes.Count(n => n.Kind == NodeKind.Operation);
            builder.Add(fragment);
        }

        // Called after the loop with the C# projects, so a failure naming a skipped or unmatched
        // project gets no project.
        AddFailures(run, failures, projects);
        var graph = builder.Build(path);
        // The running sums are replaced by counts taken from the finished graph, and the Tracing
        // report shows those.
        run.Endpoints = graph.Nodes.Count(n => n.Kind == NodeKind.Endpoint);
        run.Background = graph.Nodes.Count(n => n.Kind == NodeKind.Operation);
        run.Report(AnalysisStage.Tracing);
        return graph;
    }

    /// <summary>The load's own complaints, each put to the project whose file it names.</summary>
    static void AddFailures(Run run, List<WorkspaceDiagnostic> failures, IReadOnlyList<Project> projects)
    {
        // Failure-kind messages become errors and all others warnings. Each goes to the first
        // listed project whose path the message contains, or to none.
        lock (failures)
            foreach (var failure in failures)
                run.Add(failure.Kind == WorkspaceDiagnosticKind.Failure ? Severity.Error : Severity.Warning, failure.Message,
                    projects.FirstOrDefault(p => failure.Message.Contains(p.FilePath!, StringComparison.OrdinalIgnoreCase)) is { } p ? NameOf(p) : null);
    }

    static ProjectMetadata Metadata(Project project, Solution solution)
    {
        var file = Read(project.FilePath!);
        // The framework comes from the load name when present, so "Lib(net8.0)" gives net8.0.
        // Otherwise it is the first entry of TargetFramework or TargetFrameworks, so
        // "net8.0;net9.0" gives net8.0.
        var framework = Framework().Match(project.Name) is { Success: true } m ? m.Groups[2].Value
            : file?.Descendants().FirstOrDefault(e => e.Name.LocalName is "TargetFramework" or "TargetFrameworks")?.Value.Split(';')[0].Trim();
        // Only console and Windows outputs count as executable. References not found in the
        // solution are dropped. Packages need an Include, take their version from the attribute or
        // a Version element, and keep the first of each name. An unreadable file leaves Packages
        // null.
        return new ProjectMetadata(NameOf(project))
        {
            FilePath = project.FilePath,
            TargetFramework = string.IsNullOrEmpty(framework) ? null : framework,
            IsExecutable = project.CompilationOptions?.OutputKind is OutputKind.ConsoleApplication or OutputKind.WindowsApplication,
            ProjectReferences = project.ProjectReferences
                .Select(r => solution.GetProject(r.ProjectId)).OfType<Project>()
                .Select(NameOf).Distinct().Order(StringComparer.Ordinal).ToList(),
            Packages = file?.Descendants().Where(e => e.Name.LocalName == "PackageReference" && e.Attribute("Include") is not null)
                .Select(e => new PackageReference(e.Attribute("Include")!.Value,
                    e.Attribute("Version")?.Value ?? e.Elements().FirstOrDefault(v => v.Name.LocalName == "Version")?.Value))
                .DistinctBy(p => p.Name).OrderBy(p => p.Name, StringComparer.Ordinal).ToList(),
        };
    }

    static XDocument? Read(string path)
    {
        // Only IO and XML errors turn into null; any other exception propagates.
        try { return XDocument.Load(path); }
        catch (Exception e) when (e is IOException or System.Xml.XmlException) { return null; }
    }

    /// <summary>A project's own name, without the "(tfm)" a multi-targeted load adds.</summary>
    static string NameOf(Project project) => Framework().Match(project.Name) is { Success: true } m ? m.Groups[1].Value : project.Name;

    /// <summary>
    /// Group 1 is everything before a final parenthesised part that contains no nested parentheses,
    /// and group 2 is inside it. "Lib(net8.0)" gives Lib and net8.0; a plain "Lib" does not match.
    /// </summary>
    [GeneratedRegex(@"^(.+)\(([^()]+)\)$")] private static partial Regex Framework();

    /// <summary>One run's diagnostics, running counts and progress sink.</summary>
    sealed class Run(IProgress<AnalysisProgress>? progress)
    {
        public List<AnalysisDiagnostic> Diagnostics { get; } = [];
        public int Endpoints { get; set; }
        public int Background { get; set; }

        public void Add(Severity severity, string message, string? project = null) => Diagnostics.Add(new(severity, message, project));

        /// <summary>
        /// Each report carries the current counts. Without a progress sink, reporting does nothing.
        /// </summary>
        public void Report(AnalysisStage stage, string? project = null, int index = 0, int count = 0) =>
            progress?.Report(new AnalysisProgress(stage)
            {
                EndpointsFound = Endpoints, BackgroundFound = Background, Project = project, ProjectIndex = index, ProjectCount = count,
            });
    }
}
