// Stand-in for the company's PublisherBackend.Platform contracts: whether a customer may take part in a campaign.
namespace PublisherBackend.Platform.Contracts.Campaign;

public enum CustomerCampaignPermission
{
    Allowed,
    Forbidden
}
