namespace CodeConstellation.Core.Source;

/// <summary>Reads a range of lines from a source file, coloured by token kind.</summary>
public interface ISourcePreviewProvider
{
    Task<SourcePreview> GetAsync(string filePath, int startLine, int endLine, CancellationToken cancellationToken);
}

/// <summary>The lines of a file; no lines and a reason when the file could not be read.</summary>
public sealed record SourcePreview(string FilePath, IReadOnlyList<SourceLine> Lines, string? UnavailableReason = null);

public sealed record SourceLine(int Number, IReadOnlyList<SourceToken> Tokens);

public sealed record SourceToken(string Text, SourceTokenKind Kind);

/// <summary>Default is zero: characters no token covers stay Default.</summary>
public enum SourceTokenKind
{
    Default = 0,
    Keyword,
    Type,
    String,
    Constant,
    Comment,
    Number = Constant,
}
