/*
 * Exposes the stored row types as DbSet properties and adds one value conversion, for
 * CustomerRegistration.AdditionalInformation.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage;

/// <summary>
/// The service's PostgreSQL schema: registrations, tokens, campaigns and Jalvevo algorithms.
/// </summary>
public class PublisherBackendDbContext : DbContext
{
    public PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : base(options)
    {
    }

    public DbSet<CustomerRegistration> CustomerRegistrations => Set<CustomerRegistration>();

    public DbSet<CustomerToken> CustomerTokens => Set<CustomerToken>();

    public DbSet<Campaign> Campaigns => Set<Campaign>();

    /// <summary>
    /// Despite its name, this set holds DbJalvevoCustomerAlgorithm rows.
    /// </summary>
    public DbSet<DbJalvevoCustomerAlgorithm> JalvevoCustomerCampaigns => Set<DbJalvevoCustomerAlgorithm>();

    public DbSet<DbJalvevoCampaignAlgorithm> JalvevoCampaignAlgorithms => Set<DbJalvevoCampaignAlgorithm>();

    public DbSet<DbPendingCustomerRegistration> PendingCustomerRegistrations => Set<DbPendingCustomerRegistration>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Writes the JObject as one-line JSON and reads it back with JObject.Parse, which throws
        // on stored text that is not a JSON object. EF Core does not pass null to value converters
        // by default, so a null property stays a database null despite the x!.
        modelBuilder.Entity<CustomerRegistration>()
            .Property(x => x.AdditionalInformation)
            .HasConversion(x => x!.ToString(Formatting.None), x => JObject.Parse(x));
    }
}
