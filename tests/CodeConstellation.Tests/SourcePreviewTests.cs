/*
 * Small C# snippets are written to temporary files and read back through
 * RoslynSourcePreviewProvider. The tests check the returned line numbers, token texts and token
 * kinds, and the reason given when the file is missing.
 */
using CodeConstellation.Analysis;
using CodeConstellation.Core.Source;

namespace CodeConstellation.Tests;

public sealed class SourcePreviewTests
{
    [Fact]
    public async Task The_asked_lines_come_back_with_their_token_kinds()
    {
        SourcePreview preview = await PreviewAsync("// an order\nclass Order\n{\n    string Name = \"x\";\n    int Count = 2;\n}\n", 2, 4);

        Assert.Null(preview.UnavailableReason);
        // Line numbers are 1-based and both ends of the range are included, so asking for 2 to 4
        // yields three lines.
        Assert.Equal([2, 3, 4], preview.Lines.Select(l => l.Number));
        Assert.Equal("class Order", string.Concat(preview.Lines[0].Tokens.Select(t => t.Text)));
        Assert.Contains(preview.Lines[0].Tokens, t => t is { Text: "class", Kind: SourceTokenKind.Keyword });
        Assert.Contains(preview.Lines[2].Tokens, t => t is { Text: "\"x\"", Kind: SourceTokenKind.String });
    }

    [Fact]
    public async Task A_comment_line_is_coloured_as_a_comment_and_out_of_range_lines_are_pulled_in()
    {
        SourcePreview preview = await PreviewAsync("// only", 0, 50);

        SourceLine line = Assert.Single(preview.Lines);
        Assert.Equal(1, line.Number);
        Assert.Equal(SourceTokenKind.Comment, Assert.Single(line.Tokens).Kind);
    }

    [Fact]
    public async Task A_missing_file_gives_the_reason_instead_of_lines()
    {
        SourcePreview preview = await new RoslynSourcePreviewProvider()
            .GetAsync(Path.Combine(Path.GetTempPath(), "cc-no-such-file.cs"), 1, 10, CancellationToken.None);

        Assert.Empty(preview.Lines);
        Assert.Equal("The source file is no longer available.", preview.UnavailableReason);
    }

    private static async Task<SourcePreview> PreviewAsync(string text, int start, int end)
    {
        // Each call creates a new temporary subdirectory, so no two calls write the same file.
        string file = Path.Combine(Directory.CreateTempSubdirectory("cc-preview-").FullName, "A.cs");
        await File.WriteAllTextAsync(file, text);
        return await new RoslynSourcePreviewProvider().GetAsync(file, start, end, CancellationToken.None);
    }
}
