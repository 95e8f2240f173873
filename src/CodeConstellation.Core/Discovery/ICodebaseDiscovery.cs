namespace CodeConstellation.Core.Discovery;

/// <summary>Finds the solutions or projects inside a folder that can be opened.</summary>
public interface ICodebaseDiscovery
{
    IReadOnlyList<CodebaseCandidate> Discover(string folder);
}

/// <summary>A solution or project file found in a folder, offered to the user to open.</summary>
public sealed record CodebaseCandidate(string Path, string Name, CandidateKind Kind);

public enum CandidateKind
{
    Solution,
    Project,
}
