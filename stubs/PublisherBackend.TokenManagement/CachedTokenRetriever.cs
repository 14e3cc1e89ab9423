// Stand-in for the company's PublisherBackend.TokenManagement library: checks the caller and gets or creates the customer's token.
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.CustomerManagement.Password;
using PublisherBackend.Model;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.TokenRetriever.Contracts;
using CreateCustomerTokenCommand = PublisherBackend.TokenRetriever.Contracts.CreateCustomerToken.Command;
using GetCustomerTokenQuery = PublisherBackend.TokenRetriever.Contracts.GetCustomerToken.Query;

namespace PublisherBackend.TokenManagement.Retrievement;

public sealed class TokenRetrievementRequest
{
    public string? UserId { get; set; }
    public string? UserPassword { get; set; }
    public string? CustomerId { get; set; }
    public string? UnauthorizedCustomerId { get; set; }
    public string? PayrollDestination { get; set; }
    public string? ConsumerId { get; set; }
    public UtmOptions? UtmOptions { get; set; }
    public string? ExternalPlatform { get; set; }
    public string? ExternalId { get; set; }
    public Dictionary<string, string>? QueryParameters { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public PhoneHash? PhoneHash { get; set; }
    public Guid PublisherId { get; set; }
    public string? RedirectId { get; set; }
    public JObject? RequestBody { get; set; }
    public string? Environment { get; set; }
}

public interface ICachedTokenRetriever
{
    Task<TokenInfo> TryGetOrCreateToken(TokenRetrievementRequest request, Guid publisherId, CancellationToken ct);
}

public sealed class CachedTokenRetriever : ICachedTokenRetriever
{
    private const string CustomAuthorizationPath = "customerManagement.authorization.custom";

    private readonly PublisherBackendDbContext _dbContext;
    private readonly IPasswordManager _passwordManager;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    public CachedTokenRetriever(
        PublisherBackendDbContext dbContext,
        IPasswordManager passwordManager,
        IConfigHubClient configHub,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _passwordManager = passwordManager;
        _configHub = configHub;
        _mediator = mediator;
    }

    public async Task<TokenInfo> TryGetOrCreateToken(TokenRetrievementRequest request, Guid publisherId, CancellationToken ct)
    {
        if (request.UserId is not null)
        {
            await EnsureCredentials(request, publisherId, ct);
        }
        else
        {
            var config = await _configHub.GetValue<CustomAuthorizationConfig>(CustomAuthorizationPath, publisherId, required: false);
            if (config is null || !config.IsAuthorizeByCustomerId)
            {
                throw new UserNotAuthorizedException($"Publisher {publisherId} does not authorize by customer id.");
            }
        }

        var token = await _mediator.Send(new GetCustomerTokenQuery(request.CustomerId, publisherId), ct);
        if (token != TokenInfo.Empty)
        {
            return token;
        }

        return await _mediator.Send(new CreateCustomerTokenCommand(request.CustomerId, publisherId), ct);
    }

    private async Task EnsureCredentials(TokenRetrievementRequest request, Guid publisherId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(request.CustomerId) || string.IsNullOrEmpty(request.UserPassword))
        {
            throw new UserNotAuthorizedException("Customer id and password are required.");
        }

        var registrations = await _dbContext.CustomerRegistrations
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId && x.CustomerId == request.CustomerId)
            .ToListAsync(ct);

        if (!registrations.Any(x => IsLogin(x, request.UserId!) && IsPassword(x, request.UserPassword)))
        {
            throw new UserNotAuthorizedException($"Credentials do not match customer '{request.CustomerId}'.");
        }
    }

    private static bool IsLogin(CustomerRegistration registration, string userId) =>
        userId == registration.CustomerId
        || (!string.IsNullOrEmpty(registration.PhoneNumber) && userId == registration.PhoneCode + registration.PhoneNumber)
        || (!string.IsNullOrEmpty(registration.Email) && string.Equals(userId, registration.Email, StringComparison.OrdinalIgnoreCase));

    private bool IsPassword(CustomerRegistration registration, string password) =>
        !string.IsNullOrEmpty(registration.PasswordSalt)
        && !string.IsNullOrEmpty(registration.PasswordHash)
        && _passwordManager.CreateHash(password, registration.PasswordSalt) == registration.PasswordHash;
}
