/*
 * Wires up a small shop API. It sets up cookie sign-in with a customer-role policy, keeps orders
 * and the catalogue as in-memory singletons, adds a typed payment client and a periodic stock
 * refresher, and then maps the product controller plus order placement and lookup.
 */
using SampleShop.Orders;
using SampleShop.Products;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddAuthentication("Cookies").AddCookie("Cookies");
builder.Services.AddAuthorization(options =>
    options.AddPolicy("Customers", policy => policy.RequireRole("customer")));
builder.Services.AddControllers();
// As singletons, one store and one catalogue are shared by every request and the refresher for as
// long as the process runs.
builder.Services.AddSingleton<OrderStore>();
builder.Services.AddSingleton<ProductCatalog>();
builder.Services.AddHttpClient<PaymentClient>(client => client.BaseAddress = new Uri("https://payments.example.com/"));
builder.Services.AddHostedService<StockRefresher>();

var app = builder.Build();

// Authentication has to run before authorization, so the role and policy checks see the cookie's
// user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.MapPost("/orders", async (PlaceOrder request, OrderStore store, ProductCatalog catalog, PaymentClient payments, CancellationToken cancellationToken) =>
{
    if (request.Quantity < 1)
        return Results.BadRequest("Order at least one item.");
    if (catalog.Find(request.ProductId) is not { } product)
        return Results.NotFound("No such product.");

    // The stored total is price times quantity: 2 Teapots at 24.50 give 49.00.
    var order = store.Add(product, request.Quantity);
    // ChargeAsync throws on a non-success reply, so Created is only returned after the charge
    // succeeds.
    await payments.ChargeAsync(order, cancellationToken);
    return Results.Created($"/orders/{order.Id}", order);
})
    .WithSummary("Place an order")
    .RequireAuthorization("Customers");

app.MapGet("/orders/{id}", (int id, OrderStore store) =>
    store.Find(id) is { } order ? Results.Ok(order) : Results.NotFound())
    .WithSummary("Look up an order")
    .RequireAuthorization();

app.Run();
