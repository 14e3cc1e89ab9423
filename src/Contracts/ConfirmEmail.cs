/*
 * Confirms a pending registration by cache key for one publisher.
 */
namespace PublisherBackend.TokenRetriever.Contracts.ConfirmEmail;

public sealed record Command(string Key, Guid PublisherId, bool ShouldConfirmCommunicationChannel) : IRequest;
