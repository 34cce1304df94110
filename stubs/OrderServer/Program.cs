// Stand-in for the order server that PrintOrder signs in to and listens to; the real one can't be had here.
// In memory, only what PrintOrder calls: sign-in, pending orders, confirmation, the SignalR hub,
// and POST /api/orders, the door where orders come in, so that a run or a test can place one.
using Microsoft.AspNetCore.SignalR;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

var users = app.Configuration.GetSection("Users").Get<User[]>() ?? [];
var orders = new ConcurrentDictionary<long, Order>();
long lastId = 0;

app.MapPost("/api/Auth/login", (Login login) =>
    users.FirstOrDefault(u => u.Username == login.Username && u.Password == login.Password) is { } user
        ? Results.Ok(new { status = "ok", businessId = user.BusinessId, businessName = user.BusinessName })
        : Results.Unauthorized());

app.MapGet("/api/PrintApi/pending/{businessId}", (int businessId) =>
    orders.Values.Where(o => o.BusinessId == businessId && !o.Printed).OrderBy(o => o.Id));

app.MapPost("/api/PrintApi/confirm/{orderId}", (long orderId) =>
{
    if (!orders.TryGetValue(orderId, out var order)) return Results.NotFound();
    order.Printed = true;
    return Results.Ok();
});

app.MapPost("/api/orders", async (Order order, IHubContext<OrderHub> hub) =>
{
    order.Id = Interlocked.Increment(ref lastId);
    order.Total = order.Items.Sum(i => i.UnitPrice * i.Quantity);
    order.BusinessName ??= users.FirstOrDefault(u => u.BusinessId == order.BusinessId)?.BusinessName;
    order.Date ??= DateTime.Now.ToString("yyyy/MM/dd HH:mm");
    orders[order.Id] = order;
    await hub.Clients.Group(order.BusinessId.ToString()).SendAsync("ReceiveOrder", order.Id);
    return Results.Ok(order);
});

app.MapHub<OrderHub>("/orderHub");
app.Run();

class OrderHub : Hub
{
    public Task JoinBusinessGroup(string businessId) => Groups.AddToGroupAsync(Context.ConnectionId, businessId);
}

record User(string Username, string Password, int BusinessId, string BusinessName);
record Login(string Username, string Password);
record Item(string Name, int Quantity, decimal UnitPrice);

class Order
{
    public long Id { get; set; }
    public int BusinessId { get; set; }
    public string? BusinessName { get; set; }
    public string? TableName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Date { get; set; }
    public decimal Total { get; set; }
    public string? Note { get; set; }
    public List<Item> Items { get; set; } = [];
    [JsonIgnore] public bool Printed { get; set; }
}
