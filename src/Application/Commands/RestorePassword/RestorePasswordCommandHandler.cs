using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Password;
using PublisherBackend.Storage;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;

internal sealed class RestorePasswordCommandHandler : IRequestHandler<RestorePasswordCommand>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IPasswordManager _passwordManager;

    public RestorePasswordCommandHandler(PublisherBackendDbContext dbContext, IPasswordManager passwordManager)
    {
        _dbContext = dbContext;
        _passwordManager = passwordManager;
    }

    public async Task<Unit> Handle(RestorePasswordCommand request, CancellationToken ct)
    {
        var phoneWithCode = request.Command.PhoneCode + request.Command.PhoneNumber;
        var customerRegistration = await _dbContext.CustomerRegistrations.NotDeleted()
            .Where(c => c.PublisherId == request.PublisherId)
            .OrderBy(x => x.CustomerId.Length)
            .ThenBy(x => x.CreatedAt)
            .FirstAsync(x => (x.PhoneCode == request.Command.PhoneCode && x.PhoneNumber == request.Command.PhoneNumber)
                             || x.CustomerId == phoneWithCode
                             || x.CustomerId == request.Command.PhoneNumber, ct);
        var salt = _passwordManager.CreateSalt();
        customerRegistration.PasswordSalt = salt;
        customerRegistration.PasswordHash = _passwordManager.CreateHash(request.Password, salt);
        
        await _dbContext.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
