// Stand-in for the company's PublisherBackend.CustomerCommunications contracts: a customer's e-mail and phone channels.
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerCommunications.Contracts;

public sealed class CommunicationChannel
{
    public CustomerCommunicationType Type { get; set; }
    public JObject Def { get; set; } = null!;
}

public enum CustomerCommunicationType
{
    Email,
    Phone
}

public sealed class DefEmail
{
    public string Email { get; set; } = null!;
}

public sealed class DefPhone
{
    public string Code { get; set; } = null!;
    public string Number { get; set; } = null!;
}
