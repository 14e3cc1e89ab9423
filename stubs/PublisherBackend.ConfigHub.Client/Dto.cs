// Stand-in for the ConfigHub client library: setting shapes read from a publisher's settings.
namespace PublisherBackend.ConfigHub.Client.Dto;

public sealed class ValueOption
{
    public string Value { get; set; } = "";
}

public sealed class JalvevoApiConfig
{
    public string Key { get; set; } = "";

    public string Vector { get; set; } = "";

    public string RedirectUrlScanner { get; set; } = "";

    public string RedirectUrlScans { get; set; } = "";
}
