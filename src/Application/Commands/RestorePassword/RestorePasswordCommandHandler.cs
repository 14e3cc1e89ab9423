/*
 * Sets a new password for the registration that matches a phone. A cached phone verification must
 * exist, unconditionally. This path has no captcha check and no config check. The registration is
 * found with the same match and ordering as the reset path, and the verification entry is deleted
 * once the new hash is saved.
 */
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Password;
using PublisherBackend.PhoneVerification.Contracts;
using PublisherBackend.Storage;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;

internal sealed class RestorePasswordCommandHandler : IRequestHandler<RestorePasswordCommand>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IPasswordManager _passwordManager;
    private readonly IMediator _mediator;

    public RestorePasswordCommandHandler(PublisherBackendDbContext dbContext, IPasswordManager passwordManager, IMediator mediator)
    {
        _dbContext = dbContext;
        _passwordManager = passwordManager;
        _mediator = mediator;
    }

    public async Task<Unit> Handle(RestorePasswordCommand request, CancellationToken ct)
    {
        // The cache key is the phone code and number joined as strings, matching the key written
        // during verification.
        var phoneWithCode = request.Command.PhoneCode + request.Command.PhoneNumber;
        if (!await _mediator.Send(new GetVerificationCacheQuery(request.PublisherId, phoneWithCode), ct))
        {
            throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("@", "challengeValue") });
        }
        // A row matches on the separate phone fields, on CustomerId equal to the joined phone, or
        // on the bare number. The shortest CustomerId, then the earliest CreatedAt, is chosen.
        var customerRegistration = await _dbContext.CustomerRegistrations.NotDeleted()
            .Where(c => c.PublisherId == request.PublisherId)
            .OrderBy(x => x.CustomerId.Length)
            .ThenBy(x => x.CreatedAt)
            .FirstOrDefaultAsync(x => (x.PhoneCode == request.Command.PhoneCode && x.PhoneNumber == request.Command.PhoneNumber)
                             || x.CustomerId == phoneWithCode
                             || x.CustomerId == request.Command.PhoneNumber, ct) ?? throw new NotFoundException();
        var salt = _passwordManager.CreateSalt();
        customerRegistration.PasswordSalt = salt;
        // The hash is built from the wrapper's Password, not from the inner command's.
        customerRegistration.PasswordHash = _passwordManager.CreateHash(request.Password, salt);
        
        await _dbContext.SaveChangesAsync(ct);
        // The entry is deleted only after the save, so one verification cannot be reused for
        // another change.
        await _mediator.Send(new DeleteVerificationCacheCommand(phoneWithCode, request.PublisherId), ct);
        return Unit.Value;
    }
}
