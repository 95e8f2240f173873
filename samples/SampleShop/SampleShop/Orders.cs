using System.Collections.Concurrent;
using SampleShop.Products;

namespace SampleShop.Orders;

/// <summary>What a customer asks for when placing an order.</summary>
public sealed record PlaceOrder(int ProductId, int Quantity);

/// <summary>An order a customer placed.</summary>
public sealed class Order
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal Total { get; set; }
    public DateTime PlacedAt { get; set; }
}

/// <summary>Keeps the orders in memory while the shop runs.</summary>
public sealed class OrderStore
{
    readonly ConcurrentDictionary<int, Order> _orders = new();
    int _lastId;

    /// <summary>Records a new order for a product.</summary>
    public Order Add(Product product, int quantity)
    {
        var order = new Order
        {
            Id = Interlocked.Increment(ref _lastId),
            ProductId = product.Id,
            Quantity = quantity,
            Total = product.Price * quantity,
            PlacedAt = DateTime.UtcNow,
        };
        _orders[order.Id] = order;
        return order;
    }

    public Order? Find(int id) => _orders.TryGetValue(id, out var order) ? order : null;
}
