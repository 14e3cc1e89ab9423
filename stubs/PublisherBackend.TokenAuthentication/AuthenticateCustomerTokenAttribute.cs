// Stand-in for the company's PublisherBackend.TokenAuthentication library: puts the Bearer customer token into the request's claims.
using System.Net.Http.Headers;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace PublisherBackend.TokenAuthentication;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class AuthenticateCustomerTokenAttribute : Attribute, IAuthorizationFilter
{
    public const string AuthenticationType = "CustomerToken";

    public AuthenticateCustomerTokenAttribute(bool isOptional)
    {
        IsOptional = isOptional;
    }

    public bool IsOptional { get; }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var token = context.HttpContext.Request.Headers.Authorization
            .Select(header => AuthenticationHeaderValue.TryParse(header, out var value) ? value : null)
            .Where(value => value is not null
                && string.Equals(value.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(value.Parameter))
            .Select(value => value!.Parameter!.Trim())
            .FirstOrDefault();

        if (token is null)
        {
            if (!IsOptional)
            {
                context.Result = new UnauthorizedResult();
            }

            return;
        }

        context.HttpContext.User.AddIdentity(new ClaimsIdentity(
            new[] { new Claim(CustomerTokenClaimsExtensions.CustomerTokenClaimType, token) },
            AuthenticationType));
    }
}

public static class CustomerTokenClaimsExtensions
{
    public const string CustomerTokenClaimType = "customer_token";

    public static string GetCustomerToken(this IEnumerable<Claim> claims) =>
        claims.FirstOrDefault(claim => claim.Type == CustomerTokenClaimType)?.Value
        ?? throw new InvalidOperationException("The request carries no customer token claim.");
}
