using CodeConstellation.Core.Discovery;

namespace CodeConstellation.Analysis;

/// <summary>
/// Finds the solution/project ownership units to pick from inside a folder, by walking the tree for
/// <c>.sln</c>/<c>.slnx</c>/<c>.csproj</c> files. When a solution ships alongside the projects it
/// aggregates, only the solution is offered: loading both would analyze each project twice.
/// </summary>
public sealed class CodebaseDiscovery : ICodebaseDiscovery
{
    /// <summary>
    /// The root is depth 0, so files are collected down to four folder levels below it. A folder at
    /// depth 4 is still scanned for files, but its subfolders are not.
    /// </summary>
    private const int MaxDepth = 4;

    private static readonly string[] SkippedFolders = { "bin", "obj", "node_modules", "packages", "TestResults" };

    public IReadOnlyList<CodebaseCandidate> Discover(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<CodebaseCandidate>();
        }

        List<(string Path, int Depth)> solutions = new();
        List<(string Path, int Depth)> projects = new();
        Scan(new DirectoryInfo(folder), 0, solutions, projects);

        // If even one solution turns up anywhere in the tree, every loose project is dropped. With
        // no solutions or projects found, the result is an empty list.
        IReadOnlyList<(string Path, int Depth)> files = solutions.Count > 0 ? solutions : projects;
        CandidateKind kind = solutions.Count > 0 ? CandidateKind.Solution : CandidateKind.Project;

        // Shallower files come first, so a top-level solution leads the picker. Ties are ordered
        // by path without regard to case, which keeps the order stable across file systems.
        return files
            .OrderBy(f => f.Depth)
            .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(f => new CodebaseCandidate(f.Path, Path.GetFileNameWithoutExtension(f.Path), kind))
            .ToList();
    }

    private static void Scan(
        DirectoryInfo directory,
        int depth,
        List<(string Path, int Depth)> solutions,
        List<(string Path, int Depth)> projects)
    {
        try
        {
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                // Extensions are lowercased so that ".SLN" or ".CsProj" still match.
                switch (file.Extension.ToLowerInvariant())
                {
                    case ".sln" or ".slnx":
                        solutions.Add((file.FullName, depth));
                        break;
                    case ".csproj":
                        projects.Add((file.FullName, depth));
                        break;
                }
            }

            if (depth >= MaxDepth)
            {
                return;
            }

            foreach (DirectoryInfo subdirectory in directory.EnumerateDirectories())
            {
                // Hidden folders (leading dot) and build, package or test-output folders are never
                // descended into.
                if (subdirectory.Name.StartsWith('.') || SkippedFolders.Contains(subdirectory.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                Scan(subdirectory, depth + 1, solutions, projects);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Unreadable folder: skip it rather than failing the whole picker.
        }
    }
}
