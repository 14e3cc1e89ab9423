/*
 * Stored token of one customer for one publisher; ExpiresAt is optional, as in TokenInfo.
 */
namespace PublisherBackend.Storage.Models;

public class CustomerToken
{
    public Guid Id { get; set; }
    public string CustomerId { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public Guid PublisherId { get; set; }
}
