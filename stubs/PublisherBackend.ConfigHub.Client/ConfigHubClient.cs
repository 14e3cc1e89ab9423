// Stand-in for the ConfigHub client library: reads each publisher's settings from the app's configuration
// ({section}:Publishers:{publisherId}, a dotted setting path being a nested key).
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.ConfigHub.Client;

public interface IConfigHubClient
{
    Task<T> GetValue<T>(string path, Guid publisherId, bool required = true);

    Task<string?> GetString(string path, Guid publisherId);

    Task<PublisherEvents> GetPublisherEvents(Guid publisherId);
}

public sealed class PublisherEvents
{
    public List<string> Events { get; set; } = [];
}

public sealed class ConfigHubValueNotFoundException(string path, Guid publisherId)
    : Exception($"Setting '{path}' of publisher {publisherId} is not set.");

internal sealed class ConfigurationConfigHubClient : IConfigHubClient
{
    private readonly IConfiguration _configuration;
    private readonly string _sectionName;

    public ConfigurationConfigHubClient(IConfiguration configuration, string sectionName)
    {
        _configuration = configuration;
        _sectionName = sectionName;
    }

    public IEnumerable<(Guid PublisherId, IConfigurationSection Settings)> Publishers()
    {
        foreach (var settings in _configuration.GetSection($"{_sectionName}:Publishers").GetChildren())
        {
            if (Guid.TryParse(settings.Key, out var publisherId))
                yield return (publisherId, settings);
        }
    }

    public Task<T> GetValue<T>(string path, Guid publisherId, bool required = true)
    {
        var token = ToJToken(Setting(path, publisherId));
        if (token == null)
        {
            return required
                ? throw new ConfigHubValueNotFoundException(path, publisherId)
                : Task.FromResult(default(T)!);
        }

        return Task.FromResult(token.ToObject<T>()!);
    }

    public Task<string?> GetString(string path, Guid publisherId) =>
        Task.FromResult(Setting(path, publisherId)?.Value);

    public async Task<PublisherEvents> GetPublisherEvents(Guid publisherId) =>
        new() { Events = await GetValue<List<string>>("events", publisherId, required: false) ?? [] };

    private IConfigurationSection? Setting(string path, Guid publisherId) =>
        Publishers().Where(p => p.PublisherId == publisherId)
            .Select(p => p.Settings.GetSection(path.Replace('.', ':')))
            .FirstOrDefault();

    private static JToken? ToJToken(IConfigurationSection? section)
    {
        if (section == null)
            return null;

        var children = section.GetChildren().ToList();
        if (children.Count == 0)
            return section.Value == null ? null : new JValue(section.Value);

        var indexes = children.Select(c => int.TryParse(c.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : -1).ToList();
        if (indexes.Order().SequenceEqual(Enumerable.Range(0, children.Count)))
        {
            return new JArray(children.Zip(indexes).OrderBy(c => c.Second).Select(c => ToJToken(c.First)));
        }

        return new JObject(children.Select(c => new JProperty(c.Key, ToJToken(c))));
    }
}
