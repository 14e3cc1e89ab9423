/*
 * A pending registration stored as raw JSON text per publisher, plus the card type enum, which
 * holds only Ean13.
 */
namespace PublisherBackend.Storage.Models;

public class DbPendingCustomerRegistration
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Json { get; set; } = null!;
}

public enum CustomerCardType
{
    Ean13
}
