using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;

namespace PublisherBackend.TokenRetriever.App.Infrastructure.Cache;

/// <summary>
/// Pending registrations kept under a key until they are confirmed.
/// </summary>
public interface IRegistrationCacheService
{
    Task<bool> IsAvailableAsync(string key);

    Task<CreateRegistrationCommand> GetAsync(string key);

    Task CreateAsync(string key, CreateRegistrationCommand command);
}
