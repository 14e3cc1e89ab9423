/*
 * Deletes a pending customer registration that matches both the given id and the publisher. It
 * does nothing when no such row exists.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RemovePendingCustomer;

public sealed class RemovePendingCustomerCommandHandler : IRequestHandler<RemovePendingCustomerCommand>
{
    private readonly PublisherBackendDbContext _dbContext;

    public RemovePendingCustomerCommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Unit> Handle(RemovePendingCustomerCommand request, CancellationToken ct)
    {
        // Both keys must match, so an id that belongs to another publisher finds nothing and
        // nothing is deleted.
        var customer = await _dbContext.PendingCustomerRegistrations.FirstOrDefaultAsync(
            x => x.PublisherId == request.PublisherId && x.Id == request.Id, ct);
        // A missing row is not an error, so repeating the command is harmless.
        if (customer is not null)
        {
            _dbContext.PendingCustomerRegistrations.Remove(customer);
            // Changes are saved only when something was removed.
            await _dbContext.SaveChangesAsync(ct);
        }

        return Unit.Value;
    }
}
