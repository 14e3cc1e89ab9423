// Stand-in for the company library Core.CustomerCampaigns: a customer's permission for one campaign.
using Newtonsoft.Json.Linq;

namespace Core.CustomerCampaigns.Contracts;

public sealed record CampaignPermission(
    string Code,
    PublisherBackend.Storage.Models.CustomerCampaignPermission Permission,
    JObject? CustomData,
    DateTime? PermissionStartedAt);
