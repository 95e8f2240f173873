using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CodeConstellation.Analysis;

/// <summary>
/// Assembles per-project <see cref="ProjectFragment"/>s and hands them to the platform-neutral
/// <see cref="GraphAssembler"/>. Kept for the single-project path (<see cref="AddProject(Compilation, string, CancellationToken)"/>
/// and the tests).
/// </summary>
internal sealed class CodeGraphBuilder
{
    private readonly List<ProjectFragment> _fragments = new();

    /// <summary>
    /// This exposes the live list rather than a snapshot, so later Add calls show up in it.
    /// </summary>
    public IReadOnlyList<ProjectFragment> Fragments => _fragments;

    public static string ProjectId(string name) => GraphProjector.ProjectId(name);

    /// <summary>
    /// Package ids carry a "K:" prefix so they can't collide with other node ids built from the
    /// same name.
    /// </summary>
    public static string PackageId(string name) => "K:" + name;

    public void AddProject(Compilation compilation, string projectName, CancellationToken cancellationToken = default)
        => AddProject(compilation, new ProjectMetadata(projectName), cancellationToken);

    public void AddProject(Compilation compilation, ProjectMetadata project, CancellationToken cancellationToken = default)
        => Add(ProjectFragmentBuilder.Build(compilation, project, cancellationToken));

    /// <summary>Adds a prebuilt fragment — one per project, possibly produced concurrently.</summary>
    public void Add(ProjectFragment fragment) => _fragments.Add(fragment);

    /// <summary>
    /// Fragments are assembled in the order they were added. Build can be called again after more
    /// Adds.
    /// </summary>
    public CodeGraph Build(string solutionPath) => GraphAssembler.Assemble(solutionPath, _fragments);
}
