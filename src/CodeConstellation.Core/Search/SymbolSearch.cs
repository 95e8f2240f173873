/*
 * Ranks graph nodes against a space-separated query. Each word is tested against the node's bare
 * name, the words and initials inside it, its full name and its id, in falling score tiers. The
 * weakest word's tier is the node's score. Ties go to types, then entries, then members, then
 * shorter bare names.
 */
using System.Text.RegularExpressions;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Search;

/// <summary>Finds nodes of every kind by how they are named, best match first.</summary>
public static partial class SymbolSearch
{
    public static IReadOnlyList<SearchHit> Search(CodeGraph graph, string text, int max)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty query or a max of zero or less returns no hits.
        if (words.Length == 0 || max <= 0) return [];
        return graph.Nodes
            .Select(n => (Node: n, Simple: Simple(n.Name)))
            .Select(x => (x.Node, x.Simple, Score: words.Min(w => Score(x.Node, x.Simple, w))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score).ThenBy(x => Rank(x.Node)).ThenBy(x => x.Simple.Length)
            .ThenBy(x => x.Node.Name, StringComparer.Ordinal).ThenBy(x => x.Node.Id, StringComparer.Ordinal)
            .Take(max)
            .Select(x => new SearchHit(x.Node, x.Score))
            .ToList();
    }

    /// <summary>The best tier one query word reaches; 0 when it occurs nowhere.</summary>
    static int Score(GraphNode node, string simple, string word)
    {
        const StringComparison Ignore = StringComparison.OrdinalIgnoreCase;
        var parts = Part().Matches(simple).Select(m => m.Value).ToList();
        if (simple.Equals(word, Ignore)) return 100;
        if (simple.StartsWith(word, Ignore)) return 80;
        // Example: "po" is not a prefix of "PlaceOrder" but is a prefix of its initials "PO", so
        // it scores 60.
        if (parts.Any(p => p.StartsWith(word, Ignore)) || string.Concat(parts.Select(p => p[0])).StartsWith(word, Ignore)) return 60;
        if (simple.Contains(word, Ignore)) return 40;
        if (node.Name.Contains(word, Ignore)) return 25;
        // This lowest tier catches words found only in the namespace-qualified name or in the id.
        return (node.Namespace + "." + node.Name).Contains(word, Ignore) || node.Id.Contains(word, Ignore) ? 10 : 0;
    }

    /// <summary>"OrderService.PlaceOrder(Order)" gives "PlaceOrder"; "List&lt;T&gt;" gives "List".</summary>
    static string Simple(string name)
    {
        // Parenthesised and angle-bracketed groups are removed, then only the text after the last
        // dot is kept.
        var bare = Bracketed().Replace(name, "");
        return bare[(bare.LastIndexOf('.') + 1)..];
    }

    /// <summary>
    /// Types rank 0, entries 1, members 2, everything else 3.
    /// </summary>
    static int Rank(GraphNode node) => node.IsType ? 0 : node.IsEntry ? 1 : node.IsMember ? 2 : 3;

    [GeneratedRegex(@"\([^()]*\)|<[^<>]*>")]
    private static partial Regex Bracketed();

    /// <summary>The words of an identifier: "HTTPServerName2" gives HTTP, Server, Name, 2.</summary>
    [GeneratedRegex(@"[A-Z]+(?![a-z])|[A-Z]?[a-z]+|\d+")]
    private static partial Regex Part();
}
