/*
 * Checks symbol search ranking on five hand-made nodes, then the workspace search on the analysed
 * sample through the app's mediator. SymbolSearch takes the graph, the text and a result limit.
 */
using CodeConstellation.App.Features.Views;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Search;
using CodeConstellation.Core.Views;

namespace CodeConstellation.Tests;

public sealed class SearchTests
{
    static readonly CodeGraph Graph = new()
    {
        Nodes =
        [
            SmallGraph.Node("T:Shop.OrderService", NodeKind.Class, "OrderService", "Shop"),
            SmallGraph.Node("M:Shop.OrderService.PlaceOrder", NodeKind.Method, "OrderService.PlaceOrder(Order)", "Shop"),
            SmallGraph.Node("T:Shop.Order", NodeKind.Record, "Order", "Shop"),
            SmallGraph.Node("T:Shop.Reorder", NodeKind.Class, "Reorder", "Shop"),
            SmallGraph.Node("T:Shop.Basket", NodeKind.Class, "Basket", "Shop"),
        ],
    };

    /// <summary>
    /// Only names are compared, so the tests read as ranked name lists.
    /// </summary>
    static IEnumerable<string> Find(string text, int max = 30) => SymbolSearch.Search(Graph, text, max).Select(h => h.Node.Name);

    [Fact]
    public void Names_rank_exact_then_prefix_then_word_start_then_anywhere()
    {
        // Order is exact, the two names starting with Order follow, Reorder holds it only inside,
        // and Basket does not match.
        Assert.Equal(["Order", "OrderService", "OrderService.PlaceOrder(Order)", "Reorder"], Find("order"));
        // "os" matches the word starts of OrderService.
        Assert.Equal(["OrderService"], Find("os"));
        // Every word must match, which the unmatched "order zebra" below also shows.
        Assert.Equal(["OrderService.PlaceOrder(Order)"], Find("place order"));
        // A limit of 1 keeps only the best hit.
        Assert.Equal(["Order"], Find("order", 1));
    }

    [Fact]
    public void An_empty_or_unmatched_search_finds_nothing()
    {
        Assert.Empty(Find("  "));
        Assert.Empty(Find("order", 0));
        Assert.Empty(Find("order zebra"));
    }
}

[Collection("SampleShop")]
public sealed class SampleSearchTests(SampleShopFixture shop)
{
    SearchResults Search(string text) =>
        SampleMapTests.Program.Send(new SearchWorkspaceQuery(shop.Graph, GraphFilter.None, text)).GetAwaiter().GetResult();

    [Fact]
    public void Order_finds_the_story_of_placing_one_the_orders_kept_and_the_order_type()
    {
        // The surrounding spaces do not stop the match.
        var results = Search(" order ");
        Assert.Contains(results.Endpoints, e => e.Id == "E:POST /orders");
        Assert.Contains(results.Things, h => h.Thing.Id == "T:SampleShop.Orders.Order" && h.Part is null);
        // The Order type is the first code hit.
        Assert.Equal("T:SampleShop.Orders.Order", results.Code[0].Node.Id);
        Assert.Empty(results.Background);
    }

    [Fact]
    public void An_empty_search_finds_nothing()
    {
        // A blank search gives back the shared empty results instance.
        Assert.Same(SearchResults.Empty, Search("   "));
    }
}

