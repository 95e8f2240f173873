namespace CodeConstellation.Core.Editors;

/// <summary>The editors that can open a file at a line, in the order they are offered.</summary>
public enum EditorKind
{
    VsCode,
    Rider,
    VisualStudio,
}

/// <summary>An editor found on this machine.</summary>
public sealed record EditorInfo(EditorKind Kind, string DisplayName, string ExecutablePath);
