namespace SampleShop.Orders;

/// <summary>The outside payment service that charges customers.</summary>
public sealed class PaymentClient(HttpClient http)
{
    /// <summary>Charges the customer for an order.</summary>
    public async Task ChargeAsync(Order order, CancellationToken cancellationToken)
    {
        var response = await http.PostAsJsonAsync("charges", new { order.Id, order.Total }, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
