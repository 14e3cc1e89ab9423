// Stand-in for the company's PublisherBackend.Model library: a hashed phone number carried with token requests.
namespace PublisherBackend.Model;

public sealed class PhoneHash
{
    public string? Hash { get; set; }
}
