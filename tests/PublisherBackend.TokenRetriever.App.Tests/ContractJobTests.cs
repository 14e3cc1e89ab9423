/*
 * Runs the app's MediatR handlers and cache services directly through the shared fixture, with no
 * HTTP. It checks their effects in PostgreSQL, Redis and the stub platform's output log. Each test
 * makes fresh identifiers with Id or Phone so tests sharing one database and one app instance stay
 * apart. Checks on platform calls go through PlatformGot, which polls the stub's log for a while,
 * so a platform post that lands shortly after Send still counts.
 */
using Core.RedisStorage;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateAccrual;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateCard;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreatePendingCustomer;
using PublisherBackend.TokenRetriever.App.Application.Commands.RemovePendingCustomer;
using PublisherBackend.TokenRetriever.App.Infrastructure.Cache;
using CreateToken = PublisherBackend.TokenRetriever.Contracts.CreateToken;
using DeleteCustomerTokens = PublisherBackend.TokenRetriever.Contracts.DeleteCustomerTokens;
using GetOrCreateToken = PublisherBackend.TokenRetriever.Contracts.GetOrCreateToken;
using ResetPassword = PublisherBackend.TokenRetriever.Contracts.ResetPassword;

namespace PublisherBackend.TokenRetriever.App.Tests;

/// <summary>
/// Joining the "app" collection gives every test here the single AppFixture instance, and xUnit
/// runs the tests of one collection one after another.
/// </summary>
[Collection(AppCollection.Name)]
public sealed class ContractJobTests(AppFixture f)
{
    [Fact]
    public async Task CreateCustomer_UsesPhoneAsIdAndHashesPassword()
    {
        var phone = Phone();

        var customer = await f.Customer(phone, "pw");

        // The customer id is the phone code "7" that AppFixture.Customer sends, followed by the
        // phone number.
        Assert.Equal("7" + phone, customer);
        // HasPassword hashes "pw" again with the stored salt and compares the result with the
        // stored hash, so this passes only if the stored hash matches.
        Assert.True(await f.HasPassword(customer, "pw"));
    }

    [Fact]
    public async Task CreateCustomerToken_StoresTokenWithLifetimeAndCachesIt()
    {
        var customer = Id();

        var token = await f.Send(new CreateCustomerToken.Command(customer, Demo));

        await using var db = f.Db();
        var row = await db.CustomerTokens.SingleAsync(x => x.Id == token.Token);
        Assert.Equal(customer, row.CustomerId);
        // The window runs from 30 days minus one minute to 30 days after the moment of the
        // assertion. The token was created just before, so its expiry sits slightly under the
        // upper bound. The fixture gives the other publishers a 1-day lifetime but sets none for
        // Demo.
        Assert.InRange(row.ExpiresAt!.Value, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30));
        // The cache lookup is keyed by customer and publisher, and it must already hold the new
        // token id without a prior read.
        Assert.Equal(token.Token, await f.Service<ITokenCacheManager>().TryRead(customer, Demo));
    }

    [Fact]
    public async Task CreateToken_PostsEventAndOperationToPlatform()
    {
        var customer = Id();

        var token = await f.Send(new CreateToken.Command { CustomerId = customer, PublisherId = Demo });

        Assert.NotEqual(Guid.Empty, token.Token);
        // PlatformGot needs the message name and the customer id on the same log line.
        Assert.True(await f.PlatformGot("GalnoTo.Event.CustomerToken", customer));
        Assert.True(await f.PlatformGot("GalnoTo.Operation.CustomerToken", customer));
    }

    [Fact]
    public async Task GetOrCreateToken_ReturnsSameTokenAgain()
    {
        var command = new GetOrCreateToken.Command { CustomerId = Id(), PublisherId = Demo };

        var token = await f.Send(command);

        Assert.NotEqual(Guid.Empty, token.Token);
        // A second send of the identical command must return the identical token rather than mint
        // a new one.
        Assert.Equal(token.Token, (await f.Send(command)).Token);
    }

    [Fact]
    public async Task GetCustomerToken_ReturnsCachedLiveToken()
    {
        var customer = Id();
        var token = await f.Send(new CreateCustomerToken.Command(customer, Demo));

        Assert.Equal(token.Token, (await f.Send(new GetCustomerToken.Query(customer, Demo))).Token);
    }

    [Fact]
    public async Task DeleteCustomerTokens_ExpiresEveryLiveToken()
    {
        var customer = Id();
        await f.Send(new CreateCustomerToken.Command(customer, Demo));
        await f.Send(new CreateCustomerToken.Command(customer, Demo));

        await f.Send(new DeleteCustomerTokens.Command(customer, Demo));

        await using var db = f.Db();
        // A token counts as expired when ExpiresAt is at or before now, and both tokens created
        // above must meet that.
        Assert.All(await db.CustomerTokens.Where(x => x.CustomerId == customer).ToListAsync(), x => Assert.True(x.ExpiresAt <= DateTime.UtcNow));
        // The query must return TokenInfo.Empty after deletion, so no cached copy of the old token
        // may still be served.
        Assert.Equal(TokenInfo.Empty, await f.Send(new GetCustomerToken.Query(customer, Demo)));
    }

    [Fact]
    public async Task CreateAccrual_PostsBonusIncomeEvent()
    {
        var customer = Id();
        // The welcome bonus of 50 and the single campaign coded "welcome" are the inputs the
        // accrual handler turns into a platform event.
        var option = new CustomerSourceOption
        {
            WelcomeBonusAmount = 50,
            CustomerSourceOptionCampaigns = [new() { Campaign = new() { Code = "welcome" } }],
        };

        await f.Send(new CreateAccrualCommand(customer, option, Demo));

        Assert.True(await f.PlatformGot("CustomerBonusesIncome", customer));
    }

    [Fact]
    public async Task CreateCard_StoresCard()
    {
        var customer = Id();

        await f.Send(new CreateCardCommand(customer, CustomerCardType.Ean13, "4600000000017", false, Demo));

        var cards = await f.Service<ICustomerCardManager>().FetchCustomerCards(customer, Demo, default);
        // Assert.Single fails unless exactly one card is stored for this customer and publisher.
        Assert.Equal("4600000000017", Assert.Single(cards!).Number);
    }

    [Fact]
    public async Task PendingCustomer_IsAddedAndRemoved()
    {
        var phone = Phone();
        var id = await f.Send(new CreatePendingCustomerCommand(Registration(phone)));
        await using (var db = f.Db())
        {
            // The pending registration is kept as a JSON string. It must carry the phone number,
            // and the Password property must be left out entirely.
            var json = JObject.Parse((await db.PendingCustomerRegistrations.SingleAsync(x => x.Id == id && x.PublisherId == Demo)).Json);
            Assert.Equal(phone, json.Value<string>("PhoneNumber"));
            Assert.Null(json.Property("Password"));
        }

        await f.Send(new RemovePendingCustomerCommand(id, Demo));

        // A new context after removal makes the check read the database instead of entities
        // tracked by the first context.
        await using (var db = f.Db())
            Assert.False(await db.PendingCustomerRegistrations.AnyAsync(x => x.Id == id));
    }

    [Fact]
    public async Task Caches_KeepCommandsInRedisForAnHour()
    {
        var key = Id();
        var phone = Phone();
        var registrations = f.Service<IRegistrationCacheService>();
        var recoveries = f.Service<IPasswordRecoveryCache>();

        await registrations.CreateAsync(key, Registration(phone));
        await recoveries.CreateAsync(key, new ResetPassword.Command { PhoneNumber = phone });

        // Both caches must report the key as available before their contents are read.
        Assert.True(await registrations.IsAvailableAsync(key) && await recoveries.IsAvailableAsync(key));
        Assert.Equal(phone, (await registrations.GetAsync(key)).PhoneNumber);
        Assert.Equal(phone, (await recoveries.GetAsync(key)).PhoneNumber);
        var redis = f.Service<IRedisDatabaseProvider>().GetDatabase();
        // Each cache stores its entry under its own prefix plus the key, and the remaining TTL
        // must lie between 59 minutes and one hour.
        foreach (var prefix in new[] { "customer.registration.", "customer.password.recovery." })
            Assert.InRange((await redis.KeyTimeToLiveAsync(prefix + key))!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
    }
}
