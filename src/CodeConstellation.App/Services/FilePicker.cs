using System.Diagnostics;

namespace CodeConstellation.App.Services;

/// <summary>The machine's own file dialogs, shown through zenity. Each call blocks until the dialog closes; cancelling gives null.</summary>
public class FilePicker
{
    public string? PickCodebaseFile() => Run(
        "--file-selection", "--title=Open a solution or project",
        "--file-filter=Solutions and projects | *.sln *.slnx *.csproj");

    public string? PickFolder() => Run("--file-selection", "--directory", "--title=Open a folder");

    public string? PickPictureDestination(string suggestedName) => Run(
        "--file-selection", "--save", "--confirm-overwrite", "--title=Save the picture",
        $"--filename={suggestedName}.png", "--file-filter=PNG picture | *.png");

    /// <summary>Runs zenity with <paramref name="args"/>: the chosen path, or null when the dialog was cancelled.</summary>
    protected virtual string? Run(params string[] args)
    {
        var start = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string chosen = process.StandardOutput.ReadToEnd().TrimEnd('\n');
        process.WaitForExit();
        return process.ExitCode == 0 && chosen.Length > 0 ? chosen : null;
    }
}
