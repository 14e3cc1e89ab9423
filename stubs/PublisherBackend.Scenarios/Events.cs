// Stand-in for the company's PublisherBackend.Scenarios library: platform events and operations and the client that posts them.
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.Scenarios.Events;

public class Event
{
    public string Id { get; set; } = null!;
    public string Type { get; set; } = null!;
    public string? CustomerId { get; set; }
    public Guid? PublisherId { get; set; }
    public JObject Definition { get; set; } = null!;
}

public class Operation
{
    public string Id { get; set; } = null!;
    public string Type { get; set; } = null!;
    public string? CustomerId { get; set; }
    public Guid? PublisherId { get; set; }
    public JObject Definition { get; set; } = null!;
}

public sealed class OperationNotExecutedException : Exception
{
    public OperationNotExecutedException(string message) : base(message)
    {
    }
}

public static class EventHttpClientFactoryExtensions
{
    public const string PlatformApiUrlPath = "platform.api.url";

    public static async Task<HttpClient> CreateEventHttpClient(this IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId)
    {
        var client = factory.CreateClient();
        client.BaseAddress = new Uri((await configHub.GetString(PlatformApiUrlPath, publisherId))!);
        return client;
    }
}
