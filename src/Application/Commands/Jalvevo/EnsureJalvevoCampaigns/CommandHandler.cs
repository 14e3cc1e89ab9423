/*
 * Sets campaign permissions for one customer of a publisher and publishes them as
 * CampaignPermissionRequest messages. When the command lists campaign codes, each matching
 * campaign is allowed with the default mechanics code. Otherwise a Jalvevo algorithm name is
 * required: the customer's stored algorithm record is replaced, and the permissions configured for
 * that algorithm's campaigns are sent. Messages are published before SaveChangesAsync, so the new
 * algorithm record is stored only after publishing succeeds.
 */
using System.Collections.Immutable;
using Core.Exceptions;
using Core.Extensions;
using Core.RabbitMqTransport;
using Core.Storage.Extensions;
using Core.Storage.Models;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Platform.Contracts.Campaign;
using PublisherBackend.PlatformSending.Contracts;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using MediatR;
using CustomerCampaignPermission = PublisherBackend.Platform.Contracts.Campaign.CustomerCampaignPermission;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.EnsureJalvevoCampaigns;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IBusPublisher<CampaignPermissionRequest> _permissionsPublisher;

    public CommandHandler(PublisherBackendDbContext dbContext, IBusPublisher<CampaignPermissionRequest> permissionsPublisher)
    {
        _dbContext = dbContext;
        _permissionsPublisher = permissionsPublisher;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        Dictionary<Guid, Campaign> campaignsMap;
        IEnumerable<CampaignPermissionRequest> permissionsToSend;

        // Codes take priority, and JalvevoAlgorithm is ignored whenever UserCheckMechanics has
        // entries.
        if (request.UserCheckMechanics.NotEmpty())
        {
            campaignsMap = await _dbContext.Campaigns
            .NotDeleted()
            .Where(campaign => campaign.PublisherId == request.PublisherId && request.UserCheckMechanics.Contains(campaign.Code)).ToDictionaryAsync(campaign => campaign.Id, campaign => campaign, cancellationToken);

            // Each requested code must match a non-deleted campaign of this publisher. For
            // example, codes A, B and C with only A and B found give 2 keys against a length of 3,
            // which throws. A code listed twice counts twice in Length but matches the same
            // campaign only once.
            if (campaignsMap.Keys.Count != request.UserCheckMechanics.Length)
            {
                throw new NotValidException();
            }
            
            // The sequence is lazy and is built when Publish enumerates it. StartedAt falls back
            // to the time of enumeration for campaigns without a start date.
            permissionsToSend = campaignsMap.Select(ca => new CampaignPermissionRequest(request.PublisherId)
            {
                CampaignCode = campaignsMap[ca.Value.Id].Code,
                CustomerId = request.CustomerId,
                Permission = CustomerCampaignPermission.Allowed,
                CampaignMechanicsCode = "default",
                StartedAt = ca.Value.StartedAt ?? DateTime.UtcNow,
            });
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(request.JalvevoAlgorithm))
            {
                var currentAlgorithm = await GetCurrentAlgorithm(request, cancellationToken);
                
                
                if(currentAlgorithm is not null)
                {
                    // When the requested algorithm matches the stored one, the handler returns
                    // without publishing or saving anything.
                    if ( currentAlgorithm.JalvevoAlgorithm == request.JalvevoAlgorithm)
                    {
                        return;
                    }
                    
                    // The previous record is soft-deleted and a new one is added, and both changes
                    // are persisted only by the final save.
                    currentAlgorithm.DeletedAt = DateTime.UtcNow;
                }
                
                var customerAlgorithm = new DbJalvevoCustomerAlgorithm()
                {
                    Id = Guid.NewGuid(),
                    PublisherId = request.PublisherId,
                    CustomerId = request.CustomerId,
                    JalvevoAlgorithm = request.JalvevoAlgorithm,
                    CreatedAt = DateTime.UtcNow,
                };
                await _dbContext.JalvevoCustomerCampaigns.AddAsync(customerAlgorithm, cancellationToken);

                var algorithmConfigurations = await _dbContext.JalvevoCampaignAlgorithms
                    .NotDeleted()
                    .Where(ca => ca.PublisherId == request.PublisherId && ca.JalvevoAlgorithm == request.JalvevoAlgorithm).ToListAsync(cancellationToken);

                // An algorithm with no configured campaigns is rejected, and the tracked record
                // changes are not saved here.
                if (!algorithmConfigurations.Any())
                {
                    throw new NotValidException();
                }

                var campaignIds = algorithmConfigurations.Select(ca => ca.CampaignId).ToImmutableHashSet();

                campaignsMap = await _dbContext.Campaigns
                .NotDeleted()
                .Where(campaign => campaign.PublisherId == request.PublisherId && campaignIds.Contains(campaign.Id)).ToDictionaryAsync(campaign => campaign.Id, campaign => campaign, cancellationToken);

                // Each configured campaign id must resolve to a non-deleted campaign of this
                // publisher, otherwise the whole request fails.
                if (campaignsMap.Keys.Count != campaignIds.Count)
                {
                    throw new NotValidException();
                }
                
                // One message is built per configuration row, so several rows for the same
                // campaign send several messages. An unknown permission value throws
                // ArgumentOutOfRangeException when Publish enumerates the sequence.
                permissionsToSend = algorithmConfigurations.Select(ca => new CampaignPermissionRequest(request.PublisherId)
                {
                    CampaignCode = campaignsMap[ca.CampaignId].Code,
                    CustomerId = request.CustomerId,
                    Permission = ca.Permission switch
                    {
                        Storage.Models.CustomerCampaignPermission.Allowed => CustomerCampaignPermission.Allowed,
                        Storage.Models.CustomerCampaignPermission.Forbidden => CustomerCampaignPermission.Forbidden,
                        _ => throw new ArgumentOutOfRangeException(),
                    },
                    CampaignMechanicsCode = ca.CampaignMechanicsCode,
                    StartedAt = campaignsMap[ca.CampaignId].StartedAt ?? DateTime.UtcNow
                });
            }
            else
            {
                // Neither campaign codes nor an algorithm name were given.
                throw new NotValidException();
            }
        }

        await _permissionsPublisher.Publish(permissionsToSend);
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the customer's non-deleted algorithm record for this publisher, or null. If several
    /// exist, which one is returned is not specified.
    /// </summary>
    private async Task<DbJalvevoCustomerAlgorithm?> GetCurrentAlgorithm(Command request, CancellationToken ct) =>
        await _dbContext.JalvevoCustomerCampaigns
            .NotDeleted()
            .FirstOrDefaultAsync(x =>
                x.PublisherId == request.PublisherId
                && x.CustomerId == request.CustomerId,
            ct);

}
