// Stand-in for the customer platform's events/operations API: logs what it receives and answers
// a GalnoTo.GenerateCustomerId operation with a new customer id.
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v4/events", async (HttpRequest request, ILogger<Program> logger) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    logger.LogInformation("Event received: {Body}", body);
    return Results.Ok();
});

app.MapPost("/v4/operations", async (HttpRequest request, ILogger<Program> logger) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    logger.LogInformation("Operation received: {Body}", body);
    return OperationType(body) == "GalnoTo.GenerateCustomerId"
        ? Results.Json(new { customerId = Guid.NewGuid().ToString("N") })
        : Results.Ok();
});

app.Run();

static string? OperationType(string body)
{
    try
    {
        return JsonNode.Parse(body) is JsonObject operation ? (operation["Type"] ?? operation["type"])?.ToString() : null;
    }
    catch (JsonException)
    {
        return null;
    }
}
