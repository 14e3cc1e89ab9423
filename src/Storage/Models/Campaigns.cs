using Core.Storage.Models;

namespace PublisherBackend.Storage.Models;

public class Campaign : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; } = null!;
    public DateTime? StartedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public enum CustomerCampaignPermission
{
    Allowed,
    Forbidden,
    Denied
}

/// <summary>
/// The Jalvevo algorithm assigned to a customer; at most one live row per customer and publisher.
/// </summary>
public class DbJalvevoCustomerAlgorithm : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = null!;
    public string JalvevoAlgorithm { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// A campaign that a Jalvevo algorithm grants or forbids.
/// </summary>
public class DbJalvevoCampaignAlgorithm : IDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string JalvevoAlgorithm { get; set; } = null!;
    public Guid CampaignId { get; set; }
    public CustomerCampaignPermission Permission { get; set; }
    public string CampaignMechanicsCode { get; set; } = null!;
    public DateTime? DeletedAt { get; set; }
}

/// <summary>
/// A customer source's welcome bonus and campaigns; input of CreateAccrualCommand, not stored here.
/// </summary>
public class CustomerSourceOption
{
    public decimal WelcomeBonusAmount { get; set; }
    public string? WelcomeBonusCurrency { get; set; }
    public string? WelcomeBonusComment { get; set; }
    public string? AccrualExpirationTrigger { get; set; }
    public TimeSpan? AccrualExpirationTimespan { get; set; }
    public List<CustomerSourceOptionCampaign> CustomerSourceOptionCampaigns { get; set; } = [];
}

public class CustomerSourceOptionCampaign
{
    public DateTime? DeletedAt { get; set; }
    public Campaign Campaign { get; set; } = null!;
    public bool IsDenied { get; set; }
    public DateTime? PermissionStartedAt { get; set; }
}
