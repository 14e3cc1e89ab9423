/*
 * Covers field validation rules, customer id generators, Jalvevo landing errors, campaign
 * assignment, token edge cases and two string helpers. Several tests target the extra publishers
 * configured in AppFixture: RulesPublisher's field rules, the ScenariosPublisher and
 * ExternalPublisher id generators, and FailingPublisher's 404 platform. Their outcomes depend on
 * that configuration. Rows are seeded directly through Db when a handler must read the database
 * without a cached entry.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Exceptions;
using FluentValidation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateCard;
using PublisherBackend.TokenRetriever.App.Infrastructure;
using CreateToken = PublisherBackend.TokenRetriever.Contracts.CreateToken;
using EnsureCampaigns = PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.EnsureJalvevoCampaigns.Command;
using RegisterCommand = PublisherBackend.TokenRetriever.Contracts.RegisterCustomer.Command;
using RegisterValidator = PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer.Validator;

namespace PublisherBackend.TokenRetriever.App.Tests;

[Collection(AppCollection.Name)]
public sealed class RuleTests(AppFixture f)
{
    [Theory]
    [InlineData("phoneNumber", null, "missed")]
    [InlineData("phoneNumber", "\"999123456\"", "min length")]
    [InlineData("phoneNumber", "\"99912345678\"", "max length")]
    [InlineData("phoneNumber", "\"999 123 45\"", "whitespaces forbidden")]
    [InlineData("email", "\"ann@\"", "bad email")]
    [InlineData("email", "\"ann @example.com\"", "bad email")]
    [InlineData("isAccepted", "false", "invalid value")]
    [InlineData("gender", "\"x\"", "invalid value")]
    [InlineData("gender", "\"F\"", null)]
    [InlineData("tags", "[\"a\",\"z\"]", "invalid item")]
    public async Task RegisterValidator_ChecksConfiguredFieldRules(string field, string? value, string? error)
    {
        // The baseline form meets every RulesPublisher rule, and each case removes or changes one
        // field. For example, "999123456" has 9 characters against MinLength 10.
        var form = JObject.Parse("""{"phoneNumber":"9991234567","email":"ann@example.com","isAccepted":true,"gender":"m","tags":["a"]}""");
        if (value == null)
            form.Remove(field);
        else
            form[field] = JToken.Parse(value);

        // The validator is built directly from the configuration client, bypassing MediatR.
        var result = await new RegisterValidator(f.Service<IConfigHubClient>()).ValidateAsync(new RegisterCommand(form, null, RulesPublisher, [], null));

        // Expects exactly one error naming the field and its rule, or no error when error is null.
        // The null case is "F", which passes against the configured "f".
        Assert.Equal(error == null ? Array.Empty<string>() : [$"Request has corrupted properties: '[{field}, {error}]'."], result.Errors.Select(x => x.ErrorMessage));
    }

    [Fact]
    public async Task CreateCustomer_PhoneGeneratorWithoutPhone_Throws() =>
        await Assert.ThrowsAsync<ValidationException>(() => f.Send(new CreateCustomer.Command { Email = "ann@example.com", PublisherId = Demo }));

    [Fact]
    public async Task CreateCustomer_ScenariosGenerator_TakesIdFromPlatform()
    {
        var marker = Id();

        var result = await f.Send(new CreateCustomer.Command
        {
            PhoneCode = "7", PhoneNumber = Phone(), PublisherId = ScenariosPublisher, QueryParameters = new Dictionary<string, string> { ["m"] = marker },
        });

        // The id must be 32 lowercase hex characters. The marker passed as a query parameter must
        // appear in the stub's log beside GenerateCustomerId, which shows the id was requested
        // from the platform.
        Assert.Matches("^[0-9a-f]{32}$", result.CustomerId);
        Assert.True(await f.PlatformGot("GalnoTo.GenerateCustomerId", marker));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CreateCustomer_ExternalGenerator_TakesOverrideElseGalnotoId(bool withOverride)
    {
        var phone = Phone();
        var overrideId = withOverride ? "ext" + Id() : null;

        var result = await f.Send(new CreateCustomer.Command { PhoneCode = "7", PhoneNumber = phone, OverrideCustomerId = overrideId, PublisherId = ExternalPublisher });

        // Without an override, the id is the uppercase hex MD5 of the environment name, "7" and
        // the phone. For example, "Development79991234567" is hashed for phone 9991234567.
        Assert.Equal(overrideId ?? Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("Development7" + phone))), result.CustomerId);
    }

    [Theory]
    [InlineData(null, "WrongPadding")]
    [InlineData("""{"User":{"Contact":{"Id":"1"}}}""", "EmptyDecryptedUserContactId")]
    [InlineData("""{"User":{"Contact":{"DTE_Contact_Id__c":"003abc"}}}""", "EmptyDTEFlexParameter6CAndUserCheckMechanic")]
    public async Task JalvevoLanding_ShowsDecryptionErrorPage(string? json, string error)
    {
        // "not*base64" cannot be decoded and must yield WrongPadding. The page answers 200 and
        // names the error in the X-Error-Code header.
        var query = json == null ? "not*base64" : Encrypt(json);

        var response = await f.Client.GetAsync("/api/daltatec/land-to-scans?query=" + Uri.EscapeDataString(query));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(error, response.Headers.GetValues("X-Error-Code").Single());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task EnsureCampaigns_RejectsUnknownCodeOrUnconfiguredAlgorithm(bool byCode)
    {
        // By code, the command mixes one existing campaign code with one unknown code. Otherwise
        // it names an algorithm that no campaign row has.
        var command = byCode
            ? new EnsureCampaigns(Demo, Id(), null!, [await f.AddCampaign(), "c" + Id()])
            : new EnsureCampaigns(Demo, Id(), "a" + Id(), []);

        await Assert.ThrowsAsync<NotValidException>(() => f.Send(command));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task EnsureCampaigns_SecondAlgorithm_KeepsOrReplacesAssignment(bool same)
    {
        var customer = Id();
        var first = "a" + Id();
        var second = same ? first : "a" + Id();
        await f.AddCampaign(first);
        await f.AddCampaign(second);

        await f.Send(new EnsureCampaigns(Demo, customer, first, []));
        await f.Send(new EnsureCampaigns(Demo, customer, second, []));

        await using var db = f.Db();
        var rows = await db.JalvevoCustomerCampaigns.Where(x => x.CustomerId == customer).ToListAsync();
        // Sending the same algorithm twice keeps one row. A different algorithm leaves two rows,
        // and only the second one is not deleted.
        Assert.Equal(same ? 1 : 2, rows.Count);
        Assert.Equal(second, rows.Single(x => x.DeletedAt == null).JalvevoAlgorithm);
    }

    [Theory]
    [InlineData("not-a-guid", HttpStatusCode.BadRequest)]
    [InlineData("6f9619ff-8b86-d011-b42d-00cf4fc964ff", HttpStatusCode.NotFound)]
    public async Task DeleteCurrentToken_RejectsMalformedOrUnknownToken(string token, HttpStatusCode status) =>
        Assert.Equal(status, (await HttpJobTests.DeleteCurrentToken(f, token)).StatusCode);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GetCustomerToken_ReadsLiveTokenFromDatabaseElseEmpty(bool expired)
    {
        // The row is inserted directly and expires either one hour ago or in one hour, so no cache
        // entry exists before the query.
        var row = new CustomerToken { Id = Guid.NewGuid(), CustomerId = Id(), CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddHours(expired ? -1 : 1), PublisherId = Demo };
        await using (var db = f.Db())
        {
            db.Add(row);
            await db.SaveChangesAsync();
        }

        var token = await f.Send(new GetCustomerToken.Query(row.CustomerId, Demo));

        Assert.Equal(expired ? Guid.Empty : row.Id, token.Token);
        // Reading a live token from the database also writes it to the cache, and an expired row
        // leaves the cache empty.
        Assert.Equal(expired ? null : row.Id, await f.Service<ITokenCacheManager>().TryRead(row.CustomerId, Demo));
    }

    [Fact]
    public async Task CreateCard_SameCardTwice_StoredOnce()
    {
        var customer = Id();
        var command = new CreateCardCommand(customer, CustomerCardType.Ean13, "4600000000024", false, Demo);

        await f.Send(command);
        await f.Send(command);

        // The second identical command must not add another card.
        Assert.Single((await f.Service<ICustomerCardManager>().FetchCustomerCards(customer, Demo, default))!);
    }

    [Fact]
    public async Task CreateToken_PlatformRejectsOperation_Throws() =>
        await Assert.ThrowsAsync<OperationNotExecutedException>(() => f.Send(new CreateToken.Command { CustomerId = Id(), PublisherId = FailingPublisher }));

    [Theory]
    [InlineData("+79991234567", "79991234567")]
    [InlineData("79991234567", null)]
    [InlineData("+7999-123", null)]
    [InlineData("+", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void GetPhoneNumberOrDefault_DropsPlus(string? phone, string? expected) =>
        Assert.Equal(expected, phone!.GetPhoneNumberOrDefault());

    [Theory]
    [InlineData("ann@example.com", "ann@example.com")]
    [InlineData("ann", null)]
    public void GetEmailOrDefault_ReturnsNullForInvalidAddress(string email, string? expected) =>
        Assert.Equal(expected, email.GetEmailOrDefault()?.Address);
}
