using System.ComponentModel;
using CodeConstellation.App.Features.Analysis;
using CodeConstellation.App.Features.Codebases;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Discovery;
using MediatR;

namespace CodeConstellation.App.State;

/// <summary>The screen a browser tab shows.</summary>
public enum Screen
{
    Welcome,
    Analysing,
    Workspace,
}

/// <summary>Where the workspace should start once the open completes.</summary>
public enum StartIntent
{
    None,
    SampleStory,
}

/// <summary>
/// One tab's journey: the welcome screen, reading a codebase, the workspace on its result, and back. Every change
/// raises <see cref="Changed"/>.
/// </summary>
public sealed class AppState(IMediator mediator, FilePicker picker) : IDisposable
{
    // The open or refresh in flight; a result that arrives after its run was replaced or cancelled is dropped.
    private CancellationTokenSource? _run;
    private CancellationTokenSource? _refresh;
    private StartIntent _intent;

    public Screen Screen { get; private set; }

    /// <summary>The .sln, .slnx or .csproj being read or shown; the key of its stored rules.</summary>
    public string? RootPath { get; private set; }

    public string SolutionName => Result?.Graph.SolutionName ?? Path.GetFileNameWithoutExtension(RootPath) ?? "";

    /// <summary>Set whenever <see cref="Screen"/> is Workspace.</summary>
    public AnalysisResult? Result { get; private set; }

    public AnalysisProgress? Progress { get; private set; }

    public string? Error { get; private set; }

    /// <summary>The codebases found in a chosen folder when there are several; never empty.</summary>
    public IReadOnlyList<CodebaseCandidate>? Candidates { get; private set; }

    public bool IsRefreshing { get; private set; }

    public string? RefreshError { get; private set; }

    /// <summary>When the current result was read.</summary>
    public DateTimeOffset? ReadAt { get; private set; }

    public event Action? Changed;

    /// <summary>Reads a solution or project file and shows the workspace on it; a folder offers what it holds.</summary>
    public async Task OpenAsync(string path)
    {
        if (Directory.Exists(path))
        {
            await OpenFolderAsync(path);
            return;
        }
        if (!File.Exists(path))
        {
            _intent = StartIntent.None;
            Error = $"{path} could not be found. It may have been moved or deleted.";
            Changed?.Invoke();
            return;
        }

        Stop();
        var run = _run = new CancellationTokenSource();
        (RootPath, Result, Progress, Error, Candidates, ReadAt, Screen) = (path, null, null, null, null, null, Screen.Analysing);
        Changed?.Invoke();
        // Made here, on the renderer's context, so each report comes back on it.
        var progress = new Progress<AnalysisProgress>(p =>
        {
            if (run != _run)
                return;
            Progress = p;
            Changed?.Invoke();
        });
        try
        {
            var result = await mediator.Send(new AnalyseSolutionCommand(path, progress), run.Token);
            if (run != _run)
                return;
            (Result, ReadAt, Screen) = (result, DateTimeOffset.Now, Screen.Workspace);
        }
        catch (Exception e)
        {
            // A cancelled or replaced run has already set the screen.
            if (run != _run)
                return;
            _intent = StartIntent.None;
            (Error, RootPath, Progress, Screen) = (e.Message, null, null, Screen.Welcome);
        }
        Changed?.Invoke();
    }

    public async Task OpenFileDialogAsync()
    {
        if (await PickAsync(picker.PickCodebaseFile) is { } path)
            await OpenAsync(path);
    }

    public async Task OpenFolderDialogAsync()
    {
        if (await PickAsync(picker.PickFolder) is { } folder)
            await OpenFolderAsync(folder);
    }

    /// <summary>Opens the bundled sample and starts on its story.</summary>
    public async Task OpenSampleAsync()
    {
        if (SampleLocator.FindSampleSolution() is not { } sample)
        {
            Error = "The sample is not part of this copy of CodeConstellation.";
            Changed?.Invoke();
            return;
        }
        _intent = StartIntent.SampleStory;
        await OpenAsync(sample);
    }

    public async Task ChooseCandidateAsync(CodebaseCandidate candidate)
    {
        Candidates = null;
        await OpenAsync(candidate.Path);
    }

    /// <summary>The start intent, once: later calls give None.</summary>
    public StartIntent TakeStartIntent()
    {
        var intent = _intent;
        _intent = StartIntent.None;
        return intent;
    }

    /// <summary>Stops reading and goes back to the welcome screen.</summary>
    public void Cancel()
    {
        Stop();
        _intent = StartIntent.None;
        (Screen, RootPath, Progress) = (Screen.Welcome, null, null);
        Changed?.Invoke();
    }

    /// <summary>Leaves the workspace for the welcome screen.</summary>
    public void Close()
    {
        Stop();
        (Screen, Result, RootPath, Progress, ReadAt, RefreshError) = (Screen.Welcome, null, null, null, null, null);
        Changed?.Invoke();
    }

    /// <summary>Reads the open codebase again; the workspace stays on the old result until the new one is there.</summary>
    public async Task RefreshAsync()
    {
        if (RootPath is not { } root || IsRefreshing)
            return;
        var run = _refresh = new CancellationTokenSource();
        (IsRefreshing, RefreshError) = (true, null);
        Changed?.Invoke();
        try
        {
            // A codebase that has gone is not read again (that would give an empty result): the workspace keeps what it shows.
            if (!File.Exists(root))
                RefreshError = $"The code could not be read again: {root} could not be found. It may have been moved or deleted.";
            else
            {
                var result = await mediator.Send(new AnalyseSolutionCommand(root, null), run.Token);
                if (run == _refresh)
                    (Result, ReadAt) = (result, DateTimeOffset.Now);
            }
        }
        catch (Exception e)
        {
            if (run == _refresh)
                RefreshError = "The code could not be read again: " + e.Message;
        }
        if (run != _refresh)
            return;
        (IsRefreshing, _refresh) = (false, null);
        Changed?.Invoke();
    }

    public void DismissError()
    {
        Error = null;
        Changed?.Invoke();
    }

    public void DismissCandidates()
    {
        Candidates = null;
        Changed?.Invoke();
    }

    public void DismissRefreshError()
    {
        RefreshError = null;
        Changed?.Invoke();
    }

    /// <summary>Stops any reading when the tab goes away.</summary>
    public void Dispose() => Stop();

    private async Task OpenFolderAsync(string folder)
    {
        var found = await mediator.Send(new DiscoverCodebaseQuery(folder));
        if (found.Count == 1)
        {
            await OpenAsync(found[0].Path);
            return;
        }
        if (found.Count == 0)
            Error = $"No solution or project file was found in {folder}.";
        else
            (Candidates, Error) = (found, null);
        Changed?.Invoke();
    }

    // The dialog blocks until it closes, so it runs off the renderer's thread.
    private async Task<string?> PickAsync(Func<string?> pick)
    {
        try
        {
            return await Task.Run(pick);
        }
        catch (Win32Exception e)
        {
            Error = "The file dialog could not be shown: " + e.Message;
            Changed?.Invoke();
            return null;
        }
    }

    private void Stop()
    {
        _run?.Cancel();
        _refresh?.Cancel();
        (_run, _refresh, IsRefreshing) = (null, null, false);
    }
}
