// Stand-in for the PhoneVerification service's verified-phone cache: an IDistributedCache entry per publisher and phone.
using MediatR;
using Microsoft.Extensions.Caching.Distributed;

namespace PublisherBackend.PhoneVerification.Contracts;

public sealed record GetVerificationCacheQuery(Guid PublisherId, string Phone) : IRequest<bool>;

public sealed record DeleteVerificationCacheCommand(string Phone, Guid PublisherId) : IRequest;

internal static class VerificationCacheKey
{
    public static string For(Guid publisherId, string phone) => $"phone-verification.verified.{publisherId:N}.{phone}";
}

internal sealed class GetVerificationCacheQueryHandler : IRequestHandler<GetVerificationCacheQuery, bool>
{
    private readonly IDistributedCache _cache;

    public GetVerificationCacheQueryHandler(IDistributedCache cache) => _cache = cache;

    public async Task<bool> Handle(GetVerificationCacheQuery request, CancellationToken cancellationToken) =>
        await _cache.GetAsync(VerificationCacheKey.For(request.PublisherId, request.Phone), cancellationToken) != null;
}

internal sealed class DeleteVerificationCacheCommandHandler : IRequestHandler<DeleteVerificationCacheCommand>
{
    private readonly IDistributedCache _cache;

    public DeleteVerificationCacheCommandHandler(IDistributedCache cache) => _cache = cache;

    public async Task<Unit> Handle(DeleteVerificationCacheCommand request, CancellationToken cancellationToken)
    {
        await _cache.RemoveAsync(VerificationCacheKey.For(request.PublisherId, request.Phone), cancellationToken);
        return Unit.Value;
    }
}
