using System.ComponentModel;
using System.Diagnostics;
using CodeConstellation.Core.Editors;

namespace CodeConstellation.App.Services;

/// <summary>
/// Finds VS Code, Rider and Visual Studio on the search path and opens a file at a line in one of them.
/// <paramref name="searchPath"/> stands in for PATH when given.
/// </summary>
public sealed class EditorLauncher(string? searchPath = null)
{
    private static readonly (EditorKind Kind, string Name, string Command)[] Known =
    [
        (EditorKind.VsCode, "VS Code", "code"),
        (EditorKind.Rider, "Rider", "rider"),
        (EditorKind.VisualStudio, "Visual Studio", "devenv"),
    ];

    /// <summary>The editors found, in the order above; looked up afresh on every call.</summary>
    public IReadOnlyList<EditorInfo> Detect()
    {
        var dirs = (searchPath ?? Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        var found = new List<EditorInfo>();
        foreach (var (kind, name, command) in Known)
        {
            string[] files = OperatingSystem.IsWindows() ? [command + ".exe", command + ".cmd"] : [command];
            var path = dirs.SelectMany(d => files.Select(f => Path.Combine(d, f))).FirstOrDefault(File.Exists);
            if (path is not null)
                found.Add(new EditorInfo(kind, name, path));
        }
        return found;
    }

    /// <summary>Starts <paramref name="editor"/> at the file and line without waiting for it; null, or a message for the user.</summary>
    public string? Launch(EditorInfo editor, string filePath, int line)
    {
        line = Math.Max(1, line);
        string[] args = editor.Kind switch
        {
            EditorKind.VsCode => ["--goto", $"{filePath}:{line}"],
            EditorKind.Rider => ["--line", line.ToString(), filePath],
            _ => ["/Edit", filePath],
        };
        var start = new ProcessStartInfo(editor.ExecutablePath) { UseShellExecute = false };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        try
        {
            Process.Start(start)?.Dispose();
            return null;
        }
        catch (Win32Exception e)
        {
            return $"{editor.DisplayName} could not be opened: {e.Message}";
        }
    }
}
