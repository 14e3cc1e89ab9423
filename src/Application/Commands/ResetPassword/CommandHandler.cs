/*
 * Resets a customer's password by phone. The request is first validated, and a captcha for the
 * "password_reset" action must pass. A cached phone verification is required only if the
 * publisher's authorization config turns it on. The oldest, shortest-id registration matching the
 * phone is then given a new salt and hash. After that save succeeds, the verification cache entry
 * is deleted.
 */
using Core.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.Password;
using PublisherBackend.PhoneVerification.Contracts;
using PublisherBackend.PhoneVerification.Contracts.Captcha.Recaptcha;
using PublisherBackend.Storage;
using PublisherBackend.TokenRetriever.Contracts;
using FluentValidation;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.ResetPassword;

internal sealed class CommandHandler : IRequestHandler<Contracts.ResetPassword.Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IPasswordManager _passwordManager;
    private readonly IConfigHubClient _configHub;

    public CommandHandler(
        IMediator mediator,
        PublisherBackendDbContext dbContext,
        IPasswordManager passwordManager,
        IConfigHubClient configHub)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _passwordManager = passwordManager;
        _configHub = configHub;
    }

    public async Task<Unit> Handle(Contracts.ResetPassword.Command request, CancellationToken ct)
    {
        // Field rules run before the captcha call, so malformed phone data fails without a captcha
        // lookup.
        await new Validator().ValidateAndThrowAsync(request, ct);
        var resultCaptcha = await _mediator.Send(
            new Query(request.CaptchaCode, "password_reset", request.SessionId, request.PublisherId), ct);
        resultCaptcha.ValidateAndThrow();

        var phoneWithCode = request.PhoneCode + request.PhoneNumber;
        var settings = await _configHub.GetValue<AuthorizationConfig>("customerManagement.authorization", request.PublisherId, false);
        // A missing config is treated as verification disabled.
        var phoneVerification = settings?.IsResetPasswordPhoneVerificationEnabled ?? false;
        if (phoneVerification)
        {
            var hasCodeValidationSuccess = await _mediator.Send(new GetVerificationCacheQuery(request.PublisherId, phoneWithCode), ct);
            if (!hasCodeValidationSuccess)
            {
                throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("@", "challengeValue") });
            }
        }
        
        // A row matches on either the separate phone code and number or a CustomerId equal to the
        // joined phone or the bare number. Ordering prefers the shortest CustomerId, then the
        // earliest CreatedAt, so "9001234567" wins over "79001234567". When nothing matches,
        // NotFoundException is thrown.
        var customerRegistration = await _dbContext.CustomerRegistrations.NotDeleted()
            .Where(c => c.PublisherId == request.PublisherId)
            .OrderBy(x => x.CustomerId.Length)
            .ThenBy(x => x.CreatedAt)
            .FirstOrDefaultAsync(x => (x.PhoneCode == request.PhoneCode && x.PhoneNumber == request.PhoneNumber)
                             || x.CustomerId == phoneWithCode
                             || x.CustomerId == request.PhoneNumber, ct) ?? throw new NotFoundException();
        // A fresh salt is made on every reset, and the hash is computed from it, so both fields
        // must be written together.
        var salt = _passwordManager.CreateSalt();
        customerRegistration.PasswordSalt = salt;
        customerRegistration.PasswordHash = _passwordManager.CreateHash(request.Password, salt);
        
        await _dbContext.SaveChangesAsync(ct);
        // The delete is sent even when verification was not required. Because it runs after the
        // save, a failed save leaves the verification usable for a retry.
        await _mediator.Send(new DeleteVerificationCacheCommand(phoneWithCode, request.PublisherId), ct);
        return Unit.Value;
    }
}
