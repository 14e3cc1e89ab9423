// Stand-in for the company's PublisherBackend.CustomerManagement contracts: the UTM and referral values of a request's query.
using Newtonsoft.Json;

namespace PublisherBackend.CustomerManagement.Contracts;

public class UtmOptions
{
    [JsonConstructor]
    public UtmOptions()
    {
    }

    public UtmOptions(IEnumerable<KeyValuePair<string, string>> values)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in values)
        {
            if (!string.IsNullOrEmpty(value))
            {
                map.TryAdd(key, value);
            }
        }

        Source = map.GetValueOrDefault("utm_source");
        Medium = map.GetValueOrDefault("utm_medium");
        Campaign = map.GetValueOrDefault("utm_campaign");
        Content = map.GetValueOrDefault("utm_content");
        Term = map.GetValueOrDefault("utm_term");
        Promo = map.GetValueOrDefault("promo");
        Wmid = map.GetValueOrDefault("wmid");
        ClickId = map.GetValueOrDefault("click_id");
        SourceReg = map.GetValueOrDefault("source_reg");
    }

    public string? Source { get; set; }
    public string? Medium { get; set; }
    public string? Campaign { get; set; }
    public string? Content { get; set; }
    public string? Term { get; set; }
    public string? Promo { get; set; }
    public string? Wmid { get; set; }
    public string? ClickId { get; set; }
    public string? SourceReg { get; set; }
}
