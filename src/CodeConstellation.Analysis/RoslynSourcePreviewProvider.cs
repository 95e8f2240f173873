/*
 * Reads a source file and returns a clamped range of its lines, each cut into runs of text tagged
 * as keyword, type, string, constant, comment or default. Tokenise works without a semantic model:
 * it lexes the whole file, paints each character's kind into an array, then slices the requested
 * lines wherever the kind changes. Classify judges each token by its lexer kind, its text or its
 * immediate neighbours, with a capitalisation heuristic for types.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CodeConstellation.Core.Source;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace CodeConstellation.Analysis;

/// <summary>
/// Reads a range of lines from a source file and colours it with Roslyn's lexer.
/// </summary>
public sealed class RoslynSourcePreviewProvider : ISourcePreviewProvider
{
    public async Task<SourcePreview> GetAsync(
        string filePath, int startLine, int endLine, CancellationToken cancellationToken)
    {
        string text;

        try
        {
            text = await File.ReadAllTextAsync(filePath, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become an unavailable preview with no lines;
            // cancellation and other exceptions reach the caller.
            return new SourcePreview(filePath, [], UnavailableReason: "The source file is no longer available.");
        }

        return new SourcePreview(filePath, Tokenise(text, startLine, endLine));
    }

    internal static IReadOnlyList<SourceLine> Tokenise(string text, int startLine, int endLine)
    {
        SourceText source = SourceText.From(text);

        // An empty text yields no lines at all rather than one empty line.
        if (source.Lines.Count == 0 || text.Length == 0)
        {
            return [];
        }

        // Line numbers are 1-based and clamped: asking for 0 to 500 in a ten-line file gives 1 to
        // 10, and an end before the start shrinks to the single start line.
        startLine = Math.Clamp(startLine, 1, source.Lines.Count);
        endLine = Math.Clamp(endLine, startLine, source.Lines.Count);

        List<SyntaxToken> tokens = SyntaxFactory.ParseTokens(text).ToList();

        // Each character carries the kind of the token or comment that covers it; a line is
        // then cut into runs wherever that kind changes.
        var kinds = new SourceTokenKind[text.Length];

        for (int index = 0; index < tokens.Count; index++)
        {
            SyntaxToken token = tokens[index];

            foreach (SyntaxTrivia trivia in token.LeadingTrivia.Concat(token.TrailingTrivia))
            {
                if (IsComment(trivia.Kind()))
                {
                    // Comments live in trivia, so they are painted separately; whitespace and
                    // other trivia keep the array's initial value.
                    Paint(kinds, trivia.Span, SourceTokenKind.Comment);
                }
            }

            SourceTokenKind kind = Classify(tokens, index);

            if (kind != SourceTokenKind.Default)
            {
                // Tokens classed Default are not painted and keep whatever the array already
                // holds.
                Paint(kinds, token.Span, kind);
            }
        }

        var lines = new List<SourceLine>(endLine - startLine + 1);

        for (int number = startLine; number <= endLine; number++)
        {
            TextLine line = source.Lines[number - 1];
            var tokensInLine = new List<SourceToken>();
            int runStart = line.Start;

            // The loop starts one past the line start and emits the final run at line.End, which
            // excludes the line break; an empty line never enters it and has no runs. For "int x",
            // the kind changes after "int", closing a three-character keyword run.
            for (int index = line.Start + 1; index <= line.End; index++)
            {
                if (index == line.End || kinds[index] != kinds[runStart])
                {
                    tokensInLine.Add(new SourceToken(text[runStart..index], kinds[runStart]));
                    runStart = index;
                }
            }

            lines.Add(new SourceLine(number, tokensInLine));
        }

        return lines;
    }

    /// <summary>
    /// Keywords, numbers, and character or string-like tokens are decided by lexer kind first, then
    /// identifiers by the rules below; every other token is Default.
    /// </summary>
    private static SourceTokenKind Classify(List<SyntaxToken> tokens, int index)
    {
        SyntaxToken token = tokens[index];
        SyntaxKind kind = token.Kind();

        if (SyntaxFacts.IsKeywordKind(kind))
        {
            return SourceTokenKind.Keyword;
        }

        if (kind is SyntaxKind.NumericLiteralToken)
        {
            return SourceTokenKind.Constant;
        }

        // Matching "String" in the kind's name catches string literals and the pieces of
        // interpolated and raw strings in one test; the string keyword was already taken as a
        // keyword above.
        if (kind is SyntaxKind.CharacterLiteralToken || kind.ToString().Contains("String", StringComparison.Ordinal))
        {
            return SourceTokenKind.String;
        }

        if (kind is not SyntaxKind.IdentifierToken)
        {
            return SourceTokenKind.Default;
        }

        // A contextual keyword is an identifier to the lexer and a keyword to everyone else.
        if (ContextualKeywords.Contains(token.Text))
        {
            return SourceTokenKind.Keyword;
        }

        // A lower-case identifier is never a type here; an upper-case one is a type only when
        // followed by an identifier, "?" or "<", as in "Order order", "Order?" or "List<int>", or
        // when it follows new.
        if (!char.IsUpper(token.Text[0]))
        {
            return SourceTokenKind.Default;
        }

        SyntaxKind next = index + 1 < tokens.Count ? tokens[index + 1].Kind() : SyntaxKind.None;
        SyntaxKind previous = index > 0 ? tokens[index - 1].Kind() : SyntaxKind.None;

        bool declared = next is SyntaxKind.IdentifierToken or SyntaxKind.QuestionToken or SyntaxKind.LessThanToken
            || TypeIntroducers.Contains(previous);

        return declared ? SourceTokenKind.Type : SourceTokenKind.Default;
    }

    private static bool IsComment(SyntaxKind kind) =>
        kind is SyntaxKind.SingleLineCommentTrivia or SyntaxKind.MultiLineCommentTrivia
            or SyntaxKind.SingleLineDocumentationCommentTrivia or SyntaxKind.MultiLineDocumentationCommentTrivia;

    private static void Paint(SourceTokenKind[] kinds, TextSpan span, SourceTokenKind kind) =>
        Array.Fill(kinds, kind, span.Start, span.Length);

    /// <summary>
    /// Names the lexer hands over as plain identifiers; matching is on exact text, so a variable
    /// called value is shown as a keyword as well.
    /// </summary>
    private static readonly HashSet<string> ContextualKeywords =
    [
        "add", "and", "alias", "and", "ascending", "async", "await", "by", "descending", "equals",
        "file", "from", "get", "global", "group", "init", "into", "join", "let", "managed", "nameof",
        "nint", "not", "notnull", "nuint", "on", "or", "orderby", "partial", "remove", "required", "scoped",
        "select", "set", "unmanaged", "value", "var", "when", "where", "with", "yield",
    ];

    /// <summary>
    /// Kinds of the previous token that mark the next upper-case identifier as a type.
    /// </summary>
    private static readonly SyntaxKind[] TypeIntroducers = [SyntaxKind.NewKeyword]; // new X()
}
