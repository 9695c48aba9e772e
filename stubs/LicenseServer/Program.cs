/*
 * Stand-in for the licence / Paddle checkout server behind DesktopLicenseService
 * (POST /api/v1/paddle/checkout, GET /api/v1/paddle/order-status). It listens on
 * http://127.0.0.1:<--port> and keeps its orders in memory. A checkout needs the package name and
 * an e-mail address and answers a new order reference, a random status token and an https
 * checkout address naming the order. The order status answers "pending" for a known order with
 * its token and refuses anything else. No payment is ever taken, so it never issues a licence.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue<int?>("port") ?? throw new ArgumentException("Aufruf: --port <Port>");
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
var orders = new ConcurrentDictionary<string, string>();

app.MapPost("/api/v1/paddle/checkout", (CheckoutRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.PackageName) || string.IsNullOrWhiteSpace(request.Email) || !request.Email.Contains('@'))
    {
        return Results.BadRequest(new { error = "Paketname und E-Mail-Adresse erforderlich." });
    }

    var orderRef = "ord_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    var statusToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    orders[orderRef] = statusToken;
    return Results.Ok(new
    {
        orderRef,
        statusToken,
        transactionId = "txn_" + orderRef[4..],
        checkoutUrl = $"https://checkout.vendor.example/pay/{orderRef}"
    });
});

app.MapGet("/api/v1/paddle/order-status", (string? order_ref, string? token) =>
    order_ref is not null && token is not null && orders.TryGetValue(order_ref, out var expected) &&
    CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(token))
        ? Results.Ok(new { orderRef = order_ref, status = "pending" })
        : Results.NotFound(new { error = "Unbekannte Bestellung oder ungültiges Token." }));

app.Run();

record CheckoutRequest(string? PackageName, string? Email, string? CustomerName, string? PriceId);
