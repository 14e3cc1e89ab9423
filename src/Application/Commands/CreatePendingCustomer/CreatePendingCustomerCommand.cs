/*
 * Stores a registration request as a pending row instead of registering the customer. The handler
 * turns the wrapped CreateRegistrationCommand into JSON and drops its Password property. It then
 * saves a DbPendingCustomerRegistration with a new ID, the publisher and the current UTC time, and
 * returns that ID.
 */
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreatePendingCustomer;

[Obsolete]
public sealed record CreatePendingCustomerCommand(
    PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration.CreateRegistrationCommand Command)
    : IRequest<Guid>;

[Obsolete]
public sealed class CreatePendingCustomerCommandHandler : IRequestHandler<CreatePendingCustomerCommand, Guid>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CreatePendingCustomerCommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Guid> Handle(CreatePendingCustomerCommand request, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var json = JObject.FromObject(request.Command);
        // Removal by nameof works because JObject.FromObject keeps the declared property name
        // Password, so the password never reaches the Json column.
        json.Remove(nameof(request.Command.Password));

        var dbPendingCustomer = new DbPendingCustomerRegistration
        {
            Id = Guid.NewGuid(),
            PublisherId = request.Command.PublisherId,
            CreatedAt = now,
            Json = json.ToString()
        };

        await _dbContext.PendingCustomerRegistrations.AddAsync(dbPendingCustomer, ct);

        await _dbContext.SaveChangesAsync(ct);

        return dbPendingCustomer.Id;
    }
}
