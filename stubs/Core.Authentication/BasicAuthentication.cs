// Stand-in for the company library Core.Authentication: reads Basic credentials from the request headers.
using System.Text;

namespace Core.Authentication;

public sealed record UsernamePassword(string Username, string Password);

public static class HeaderDictionaryExtensions
{
    private const string BasicPrefix = "Basic ";

    public static UsernamePassword? TryGetBasicUsernamePassword(this IHeaderDictionary headers)
    {
        var authorization = headers.Authorization.ToString();
        if (!authorization.StartsWith(BasicPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[BasicPrefix.Length..].Trim()));
        }
        catch (FormatException)
        {
            return null;
        }

        var separator = decoded.IndexOf(':');
        return separator < 0 ? null : new UsernamePassword(decoded[..separator], decoded[(separator + 1)..]);
    }
}
