using PublisherBackend.TokenRetriever.Contracts.ResetPassword;

namespace PublisherBackend.TokenRetriever.App.Infrastructure.Cache;

/// <summary>
/// Password recovery requests kept under a key until they are completed.
/// </summary>
public interface IPasswordRecoveryCache
{
    Task<bool> IsAvailableAsync(string key);

    Task<Command> GetAsync(string key);

    Task CreateAsync(string key, Command command);
}
