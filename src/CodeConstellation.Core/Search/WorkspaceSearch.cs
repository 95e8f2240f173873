/*
 * Fills each section of one search box from its own source with the trimmed query, each capped at
 * max; access names match on Name or PlainName, ignoring case.
 */
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Search;

/// <summary>One search box over what the program does, keeps and allows, and every name in the code.</summary>
public static class WorkspaceSearch
{
    public static SearchResults Search(CodeGraph graph, EndpointCatalog endpoints, StoredCatalog stored, string text, int max)
    {
        var q = text.Trim();
        // A blank query returns the empty result without searching anything.
        if (q.Length == 0) return SearchResults.Empty;
        // The two endpoint searches differ only in their last argument, which splits the results
        // into Endpoints and Background.
        return new SearchResults(
            EndpointCatalog.Search(endpoints, q, null, false, null, false).Take(max).ToList(),
            EndpointCatalog.Search(endpoints, q, null, false, null, true).Take(max).ToList(),
            StoredCatalog.Search(stored, q).Take(max).ToList(),
            endpoints.AccessNames.Where(n => n.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || n.PlainName.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(max).ToList(),
            SymbolSearch.Search(graph, q, max));
    }
}
