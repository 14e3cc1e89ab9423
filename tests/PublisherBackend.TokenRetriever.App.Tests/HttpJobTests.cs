/*
 * Calls the app's HTTP endpoints through the fixture's in-memory client, then checks rows, caches,
 * the stub platform's log and redirect targets. Redirect tests share AssertRedirect, which reads
 * the token from the Location query and compares it with GetCustomerToken for the expected
 * customer id. A redirect therefore passes only when it carries that customer's current token.
 * Token-returning endpoints are read through TokenOf, and Basic-auth calls are built by PostBasic.
 * DeleteCurrentToken is internal so RuleTests can reuse it.
 */
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Distributed;
using PublisherBackend.PhoneVerification.Contracts;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenRetriever.App.Infrastructure.Cache;

namespace PublisherBackend.TokenRetriever.App.Tests;

[Collection(AppCollection.Name)]
public sealed class HttpJobTests(AppFixture f)
{
    [Fact]
    public async Task DeleteCurrentToken_ExpiresTokenAndDropsCache()
    {
        var customer = Id();
        var token = await f.Send(new CreateCustomerToken.Command(customer, Demo));

        Assert.Equal(HttpStatusCode.NoContent, (await DeleteCurrentToken(f, token.Token.ToString())).StatusCode);

        await using var db = f.Db();
        Assert.True((await db.CustomerTokens.SingleAsync(x => x.Id == token.Token)).ExpiresAt <= DateTime.UtcNow);
        // Besides the row expiring, the cache entry for this customer and publisher must be gone.
        Assert.Null(await f.Service<ITokenCacheManager>().TryRead(customer, Demo));
    }

    [Fact]
    public async Task JalvevoLanding_RedirectsToScannerWithToken()
    {
        var customer = Id();
        var code = await f.AddCampaign();
        // The four-dollar raw string needs four braces for interpolation, so the JSON's own braces
        // stay literal. The contact id is "003" plus the customer, yet the redirect is expected to
        // carry the plain customer's token.
        var query = Encrypt($$$$"""{"User":{"Contact":{"DTE_Contact_Id__c":"003{{{{customer}}}}","userCheckMechanic":"{{{{code}}}}"}}}""");

        // The Base64 query can hold '+', '/' and '=', which must be escaped in the URL.
        var response = await f.Client.GetAsync("/api/daltatec/land-to-qr-scanner?query=" + Uri.EscapeDataString(query));

        await AssertRedirect(response, HttpStatusCode.Redirect, "https://localhost/qr-scanner?token=", customer);
    }

    [Fact]
    public async Task RegisterCustomer_ReturnsTokenAndTakesTelegramSource()
    {
        var phone = Phone();

        // The body carries chatId and no utm_source, and the test expects the stored UTM source to
        // be "telegram".
        var response = await f.Client.PostAsync("/api/customers/registrations", new StringContent(JObject.FromObject(new
        {
            phoneCode = "7", phoneNumber = phone, email = $"{phone}@example.com", isAccepted = true,
            Password = "secret", captchaCode = "ok", chatId = 1001,
        }).ToString(), Encoding.UTF8, "application/json"));

        await TokenOf(response);
        await using var db = f.Db();
        var row = await db.CustomerRegistrations.Include(x => x.UtmOptions).SingleAsync(x => x.CustomerId == "7" + phone);
        Assert.Equal("telegram", row.UtmOptions!.Source);
        // The plain password must not appear among the stored additional information.
        Assert.DoesNotContain("secret", row.AdditionalInformation!.ToString());
        Assert.True(await f.HasPassword("7" + phone, "secret"));
    }

    [Fact]
    public async Task CreateRegistrationOld_StoresCustomerCardAndPostsOperation()
    {
        var phone = Phone();
        // The card is "46" plus the 10-digit phone plus "1", giving 13 digits.
        var card = "46" + phone + "1";

        var response = await f.Client.PostAsJsonAsync("/api/customers/registrations-old?utm_source=web",
            new { phoneCode = "7", phoneNumber = phone, firstName = "Ann", password = "secret", cardNumber = card });

        await TokenOf(response);
        await using var db = f.Db();
        Assert.Equal("web", (await db.CustomerRegistrations.Include(x => x.UtmOptions).SingleAsync(x => x.CustomerId == "7" + phone)).UtmOptions!.Source);
        // A null card list becomes empty, so the check fails as an assertion instead of a null
        // dereference.
        Assert.Contains(await f.Service<ICustomerCardManager>().FetchCustomerCards("7" + phone, Demo, default) ?? [], x => x.Number == card);
        Assert.True(await f.PlatformGot("CustomerRegistered", "7" + phone));
    }

    [Fact]
    public async Task ConfirmRegistration_CreatesCustomer()
    {
        var phone = Phone();

        // The registration data goes wrapped in a command object, with the id 1 in the path.
        var response = await f.Client.PatchAsJsonAsync("/api/customers/registrations/1",
            new { command = new { phoneCode = "7", phoneNumber = phone, firstName = "Ann", password = "secret" } });

        await TokenOf(response);
        Assert.True(await f.HasPassword("7" + phone, "secret"));
    }

    [Fact]
    public async Task ResetPassword_ChangesPassword()
    {
        var phone = Phone();
        var customer = await f.Customer(phone);

        var response = await f.Client.PostAsJsonAsync("/api/customers/recover",
            new { phoneCode = "7", phoneNumber = phone, password = "new", captchaCode = "ok" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(await f.HasPassword(customer, "new"));
    }

    [Fact]
    public async Task RestorePassword_ChangesPasswordOfVerifiedPhone()
    {
        var phone = Phone();
        var customer = await f.Customer(phone);
        var body = new { command = new { phoneCode = "7", phoneNumber = phone }, password = "new" };

        // Without a verified phone the request returns 400 and the password stays "secret".
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Client.PatchAsJsonAsync("/api/customers/recover", body)).StatusCode);
        Assert.True(await f.HasPassword(customer, "secret"));

        // Writing "1" under the verification key for Demo and the full phone "7"+phone marks the
        // phone as verified, so the identical request then succeeds.
        await f.Service<IDistributedCache>().SetStringAsync(VerificationCacheKey.For(Demo, "7" + phone), "1");
        Assert.Equal(HttpStatusCode.NoContent, (await f.Client.PatchAsJsonAsync("/api/customers/recover", body)).StatusCode);
        Assert.True(await f.HasPassword(customer, "new"));
    }

    [Fact]
    public async Task ConfirmEmail_RegistersCachedRegistration()
    {
        var phone = Phone();
        var key = Id();
        // The registration is cached under key, and the confirm request names only that key.
        await f.Service<IRegistrationCacheService>().CreateAsync(key, Registration(phone));

        var response = await f.Client.PatchAsJsonAsync("/api/customers/email/confirm", new { key });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.True(await f.HasPassword("7" + phone, "secret"));
    }

    [Fact]
    public async Task OkRegistration_RedirectsToPublisherDomainWithToken()
    {
        var user = Id();

        var response = await f.Client.GetAsync($"/api/customers/registrations-ok?logged_user_id={user}");

        await AssertRedirect(response, HttpStatusCode.Redirect, "https://localhost?token=", user);
    }

    [Fact]
    public async Task TaltatoRegistration_UsesFirstEightCharactersAndKeepsQuery()
    {
        var subId = Id();

        var response = await f.Client.GetAsync($"/api/customers/registrations-taltato?subId={subId}&click=1");

        // The token must belong to a customer id made from the first eight characters of subId,
        // and the other query parameters stay ahead of the token.
        await AssertRedirect(response, HttpStatusCode.Redirect, "https://localhost?click=1&token=", subId[..8]);
    }

    [Fact]
    public async Task LandByCustomerId_KeepsQueryAndAddsToken()
    {
        var customer = Id();

        var response = await f.Client.GetAsync($"/api/customers/land-by-customer-id?customerId={customer}&a=b");

        await AssertRedirect(response, HttpStatusCode.Redirect, $"https://localhost?customerId={customer}&a=b&token=", customer);
    }

    [Theory]
    [InlineData("&hash=0123456789abcdef0123456789abcdef", HttpStatusCode.BadRequest, "Hash corrupted.")]
    [InlineData("", HttpStatusCode.Forbidden, "")]
    public async Task CalreVelRegistration_RejectsWrongOrMissingHash(string hash, HttpStatusCode status, string body)
    {
        var response = await f.Client.GetAsync($"/api/customers/registrations-rs?customerId={Id()}{hash}");

        Assert.Equal(status, response.StatusCode);
        Assert.Equal(body, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CustomerIdTokens_ReturnsSameTokenWhileItLives()
    {
        var customer = await f.Customer(Phone());

        var first = await TokenOf(await PostBasic($"/api/customers/{customer}/tokens", customer, "secret"));

        // Two Basic-auth posts with the correct password must return the same token while the
        // first one is still live.
        Assert.Equal(first, await TokenOf(await PostBasic($"/api/customers/{customer}/tokens", customer, "secret")));
    }

    [Fact]
    public async Task BodyTokens_ChecksPassword()
    {
        var customer = await f.Customer(Phone());

        // A wrong password must give 401 before the correct one yields a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostBasic("/api/customers/tokens", customer, "wrong", new { customerId = customer })).StatusCode);
        await TokenOf(await PostBasic("/api/customers/tokens", customer, "secret", new { customerId = customer }));
    }

    [Fact]
    public async Task HealthCheck_IsHealthy()
    {
        var response = await f.Client.GetAsync("/health-checks/healthy");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
    }

    internal static Task<HttpResponseMessage> DeleteCurrentToken(AppFixture f, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, "/api/customer/current-token");
        // The token text is sent unchanged, which lets RuleTests pass strings that are not GUIDs.
        request.Headers.Authorization = new("Bearer", token);
        return f.Client.SendAsync(request);
    }

    /// <summary>
    /// Asserts 200 and a non-empty token, then returns the token for further comparison.
    /// </summary>
    private static async Task<Guid> TokenOf(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var token = (await response.Content.ReadFromJsonAsync<TokenInfo>())!.Token;
        Assert.NotEqual(Guid.Empty, token);
        return token;
    }

    private Task<HttpResponseMessage> PostBasic(string url, string user, string password, object? body = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = body == null ? null : JsonContent.Create(body) };
        // Basic credentials are "user:password", encoded as UTF-8 and then Base64.
        request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        return f.Client.SendAsync(request);
    }

    private async Task AssertRedirect(HttpResponseMessage response, HttpStatusCode status, string prefix, string customer)
    {
        Assert.Equal(status, response.StatusCode);
        // The prefix covers scheme, host, path and every query parameter placed before token.
        Assert.StartsWith(prefix, response.Headers.Location!.OriginalString);
        var token = QueryHelpers.ParseQuery(response.Headers.Location.Query)["token"].ToString();
        Assert.Equal((await f.Send(new GetCustomerToken.Query(customer, Demo))).Token, Guid.Parse(token));
    }
}
