// Stand-in for the company's PublisherBackend.PlatformSending contracts: a customer's campaign permission sent to the platform.
using PublisherBackend.Platform.Contracts.Campaign;

namespace PublisherBackend.PlatformSending.Contracts;

public sealed class CampaignPermissionRequest
{
    public CampaignPermissionRequest(Guid publisherId)
    {
        PublisherId = publisherId;
    }

    public Guid PublisherId { get; }
    public string CampaignCode { get; set; } = null!;
    public string CustomerId { get; set; } = null!;
    public CustomerCampaignPermission Permission { get; set; }
    public string? CampaignMechanicsCode { get; set; }
    public DateTime StartedAt { get; set; }
}
