namespace CodeConstellation.App.Services;

/// <summary>What the command line asked for: a solution, project or folder to open at once.</summary>
public sealed record LaunchOptions(string? SolutionPath)
{
    /// <summary>
    /// The first argument that is not an option (or an option's value) is the path. <paramref name="hostArgs"/> are
    /// the rest, for the web host.
    /// </summary>
    public static LaunchOptions FromArgs(string[] args, out string[] hostArgs)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith('-'))
            {
                // "--urls http://…" carries its value in the next argument; "--urls=http://…" does not.
                if (!args[i].Contains('='))
                    i++;
                continue;
            }
            hostArgs = [.. args[..i], .. args[(i + 1)..]];
            // An empty or blank argument (an unset variable in a script) asks for no path.
            return new LaunchOptions(string.IsNullOrWhiteSpace(args[i]) ? null : Path.GetFullPath(args[i]));
        }
        hostArgs = args;
        return new LaunchOptions((string?)null);
    }
}
