using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;

namespace CodeConstellation.App.Services;

/// <summary>
/// This session's memo of what a graph says — the catalog per filter, each endpoint's flow, the stored catalog,
/// the overview. Every one of them is a pure function of the graph and the filter, and they are recomputed on
/// route changes and re-renders, so "recomputed" is a real cost.
/// </summary>
public sealed class StoryCache
{
    // Keyed weakly on the graph: an entry lives as long as a page is using the graph, and goes when the repository
    // switches. No key has to say which repository it was built from.
    private readonly ConditionalWeakTable<CodeGraph, Memo> _memos = new();

    /// <summary>Each endpoint's trace, computed once per graph and shared by the catalogs and the overview.</summary>
    public EndpointFlow FlowOf(CodeGraph graph, string endpointId) =>
        this._memos.GetOrCreateValue(graph).Flows.GetOrAdd(endpointId, id => FlowBuilder.Build(graph, id));

    /// <summary>The catalog under this filter, building the flow of every endpoint and storage slot it lists.</summary>
    public EndpointCatalog Endpoints(CodeGraph graph, GraphFilter filter) =>
        this._memos.GetOrCreateValue(graph).Catalogs.GetOrAdd(
            filter, f => EndpointCatalog.Build(graph, f, id => this.FlowOf(graph, id)));

    /// <summary>The stored catalog under this filter.</summary>
    public StoredCatalog Stored(CodeGraph graph, GraphFilter filter) =>
        this._memos.GetOrCreateValue(graph).Stored.GetOrAdd(
            filter, f => StoredCatalog.Build(graph, f, id => this.FlowOf(graph, id)));

    /// <summary>The overview under this filter, composed from the two catalogs above rather than counted again.</summary>
    public AppOverview Overview(CodeGraph graph, GraphFilter filter) =>
        this._memos.GetOrCreateValue(graph).Overviews.GetOrAdd(
            filter, f => AppOverview.Build(graph.SolutionName, this.Endpoints(graph, f), this.Stored(graph, f), id => this.FlowOf(graph, id)));

    /// <summary>Fills the unfiltered overview for this graph, so the route that asks next receives the same instance.</summary>
    public AppOverview Warm(CodeGraph graph) => this.Overview(graph, GraphFilter.None);

    /// <summary>Everything this session has computed about one graph.</summary>
    private sealed class Memo
    {
        /// <summary>
        /// Keyed by filter, so each distinct filter gets its own entry; GraphFilter.None is the
        /// unfiltered one that Warm fills.
        /// </summary>
        public ConcurrentDictionary<GraphFilter, EndpointCatalog> Catalogs { get; } = new();

        public ConcurrentDictionary<GraphFilter, StoredCatalog> Stored { get; } = new();

        public ConcurrentDictionary<GraphFilter, AppOverview> Overviews { get; } = new();

        /// <summary>
        /// Endpoint ids are compared ordinally, so ids differing only in case are distinct flows.
        /// </summary>
        public ConcurrentDictionary<string, EndpointFlow> Flows { get; } = new(StringComparer.Ordinal);
    }
}
