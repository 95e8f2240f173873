using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SampleShop.Products;

/// <summary>Something the shop sells.</summary>
public sealed record Product(int Id, string Name, decimal Price, int InStock);

/// <summary>The products on sale, with their stock.</summary>
public sealed class ProductCatalog
{
    Product[] _products = [new(1, "Teapot", 24.50m, 12), new(2, "Cup", 6.00m, 40)];

    public IReadOnlyList<Product> All => _products;

    public Product? Find(int id) => Array.Find(_products, p => p.Id == id);

    /// <summary>Reads the stock again.</summary>
    public void Refresh() => _products = [.. _products.Select(p => p with { InStock = Math.Max(p.InStock, 10) })];
}

[ApiController]
[Route("products")]
[AllowAnonymous]
public sealed class ProductsController(ProductCatalog catalog) : ControllerBase
{
    /// <summary>Lists the products on sale.</summary>
    [HttpGet]
    public IActionResult List() => Ok(catalog.All);
}

/// <summary>Refreshes the stock every few minutes.</summary>
public sealed class StockRefresher(ProductCatalog catalog) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync(stoppingToken))
            catalog.Refresh();
    }
}
