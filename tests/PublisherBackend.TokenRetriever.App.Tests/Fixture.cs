/*
 * Builds one app instance for every test class in the "app" collection. It starts the stub
 * platform API as a child process and a local listener that answers 404, and drops the test
 * database. It then creates a WebApplicationFactory whose in-memory settings point each test
 * publisher at those endpoints. Tests reach the app over HTTP through Client, or directly through
 * Send and Service, and read rows through fresh Db contexts. The stub's standard output is
 * gathered into _platformLog, which PlatformGot polls. InitializeAsync must finish before any
 * helper touches Factory.
 */
global using System.Net;
global using System.Net.Http.Json;
global using MediatR;
global using Microsoft.EntityFrameworkCore;
global using Microsoft.Extensions.DependencyInjection;
global using Newtonsoft.Json.Linq;
global using PublisherBackend.Storage;
global using PublisherBackend.Storage.Models;
global using PublisherBackend.TokenRetriever.Contracts;
global using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;
global using static PublisherBackend.TokenRetriever.App.Tests.AppFixture;
global using CreateCustomer = PublisherBackend.TokenRetriever.Contracts.CreateCustomer;
global using CreateCustomerToken = PublisherBackend.TokenRetriever.Contracts.CreateCustomerToken;
global using GetCustomerToken = PublisherBackend.TokenRetriever.Contracts.GetCustomerToken;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using PublisherBackend.CustomerManagement.Password;

namespace PublisherBackend.TokenRetriever.App.Tests;

/// <summary>
/// xUnit matches this name to the Collection attribute on test classes and shares one AppFixture
/// across them.
/// </summary>
[CollectionDefinition(Name)]
public sealed class AppCollection : ICollectionFixture<AppFixture>
{
    public const string Name = "app";
}

public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>
    /// Demo keeps one fixed id, while the other publishers get new ids on every run.
    /// </summary>
    public static readonly Guid Demo = Guid.Parse("5b0f3c1e-2d4a-4e8b-9c7f-1a2b3c4d5e6f");
    public static readonly Guid ScenariosPublisher = Guid.NewGuid(), ExternalPublisher = Guid.NewGuid(), FailingPublisher = Guid.NewGuid(), RulesPublisher = Guid.NewGuid();
    /// <summary>
    /// Per-publisher settings sit under this path followed by the publisher id.
    /// </summary>
    private const string Section = "PublisherBackend:TokenRetrieverApp:ConfigHubClientOptions:Publishers";
    private const string Connection = "Host=127.0.0.1;Port=5432;Database=publisher_backend_tests;Username=postgres;Password=postgres";
    /// <summary>
    /// The process output handler appends on its own thread while PlatformGot reads, so both lock
    /// on this list.
    /// </summary>
    private readonly List<string> _platformLog = [];
    private Process? _platform;
    private HttpListener? _notFound;

    internal WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var platform = await StartPlatform();
        var notFound = StartNotFound();
        // Dropping the database removes rows left by an earlier run that later queries could
        // otherwise match.
        await using (var db = Db())
            await db.Database.EnsureDeletedAsync();

        var s = new Dictionary<string, string?>
        {
            ["ConnectionStrings:PublisherBackend"] = Connection,
            [$"{Section}:{Demo}:platform:api:url"] = platform,
        };
        Publisher(s, ScenariosPublisher, "Scenarios", platform);
        Publisher(s, ExternalPublisher, "External", platform);
        // FailingPublisher's platform URL is the 404 listener. Its extra entry does not start with
        // a digit, so it lands directly under the publisher prefix as "events:0".
        Publisher(s, FailingPublisher, "Phone", notFound, "events:0=GalnoTo.Operation.CustomerToken");
        // Extra entries that start with a digit go under FormFieldValidationRules. For example,
        // "0:MinLength=10" becomes
        // "...:{id}:customerManagement:registration:FormFieldValidationRules:0:MinLength" with
        // value "10", while "domain=rules.test" becomes "...:{id}:domain".
        Publisher(s, RulesPublisher, "Phone", platform, "domain=rules.test",
            "0:PropertyName=phoneNumber", "0:MinLength=10", "0:MaxLength=10", "0:CanHaveWhitespaces=false",
            "1:PropertyName=email", "1:IsEmail=true", "2:PropertyName=isAccepted", "2:IsTrue=true",
            "3:PropertyName=gender", "3:ValidValues:0:Value=m", "3:ValidValues:1:Value=f",
            "4:PropertyName=tags", "4:MultipleChoice=true", "4:ValidValues:0:Value=a");

        // The Development environment set here also shows up in the ExternalPublisher id hash that
        // RuleTests recomputes.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseEnvironment("Development")
            .ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(s)));
        // Turning off automatic redirects lets tests inspect the 302 status and its Location
        // header themselves.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    public async Task DisposeAsync()
    {
        // The app is disposed first, so it stops calling out before the 404 listener and the stub
        // process go away.
        await Factory.DisposeAsync();
        _notFound?.Close();
        _platform?.Kill(true);
        _platform?.WaitForExit();
    }

    /// <summary>
    /// Returns the first 12 hex characters of a random GUID without dashes, for example
    /// "3f2a9c0b1d4e".
    /// </summary>
    public static string Id() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Returns "9" followed by a number from 100000000 up to 999999999, so the result is always 10
    /// digits.
    /// </summary>
    public static string Phone() => "9" + Random.Shared.NextInt64(100_000_000, 1_000_000_000);

    /// <summary>
    /// Builds a registration for Demo with phone code "7" and password "secret", which ConfirmEmail
    /// and the cache tests rely on.
    /// </summary>
    public static CreateRegistrationCommand Registration(string phone) => new("7", phone, null, null, "Ann", null, null,
        "secret", true, true, null, null, true, true, true, true, null, null, Demo, null, new Dictionary<string, string>(), new JObject());

    /// <summary>
    /// Encrypts with AES-CBC and no padding mode, so the JSON is right-padded with spaces to a
    /// multiple of 16 bytes. For example, 20 characters become (20+15)/16*16 = 32. ASCII encoding
    /// yields one byte per character, which keeps that length math exact.
    /// </summary>
    public static string Encrypt(string json)
    {
        using var aes = Aes.Create();
        aes.Key = "demo-jalvevo-aes-key-32-bytes-ok"u8.ToArray();
        var plain = Encoding.ASCII.GetBytes(json.PadRight((json.Length + 15) / 16 * 16));
        return Convert.ToBase64String(aes.EncryptCbc(plain, "demo-jalvevo-iv!"u8, PaddingMode.None));
    }

    /// <summary>
    /// Each call returns a new context, which the caller must dispose.
    /// </summary>
    internal PublisherBackendDbContext Db() =>
        new(new DbContextOptionsBuilder<PublisherBackendDbContext>().UseNpgsql(Connection).Options);

    internal T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    /// <summary>
    /// Each request gets its own DI scope, so scoped services such as the DbContext are not shared
    /// between sends. The scope is disposed only after the awaited result arrives.
    /// </summary>
    internal async Task<T> Send<T>(IRequest<T> request)
    {
        using var scope = Factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    internal async Task<string> Customer(string phone, string password = "secret") =>
        (await Send(new CreateCustomer.Command { PhoneCode = "7", PhoneNumber = phone, Password = password, PublisherId = Demo })).CustomerId;

    internal async Task<bool> HasPassword(string customerId, string password)
    {
        await using var db = Db();
        var row = await db.CustomerRegistrations.SingleAsync(x => x.CustomerId == customerId && x.PublisherId == Demo);
        return Service<IPasswordManager>().CreateHash(password, row.PasswordSalt!) == row.PasswordHash;
    }

    /// <summary>
    /// Adds a campaign with a random code "c"+Id for Demo and, when an algorithm is given, a linked
    /// algorithm row. It returns the campaign code.
    /// </summary>
    internal async Task<string> AddCampaign(string? algorithm = null)
    {
        await using var db = Db();
        var campaign = new Campaign { Id = Guid.NewGuid(), PublisherId = Demo, Code = "c" + Id() };
        db.Add(campaign);
        if (algorithm != null)
            db.Add(new DbJalvevoCampaignAlgorithm { Id = Guid.NewGuid(), PublisherId = Demo, JalvevoAlgorithm = algorithm, CampaignId = campaign.Id, CampaignMechanicsCode = "m" });
        await db.SaveChangesAsync();
        return campaign.Code;
    }

    /// <summary>
    /// Checks up to 50 times with a 100 ms pause after each miss, so it gives up after about five
    /// seconds. A log line matches only if it contains every part. The lock is held only during a
    /// check.
    /// </summary>
    internal async Task<bool> PlatformGot(params string[] parts)
    {
        for (var i = 0; i < 50; i++, await Task.Delay(100))
            lock (_platformLog)
                if (_platformLog.Any(line => parts.All(line.Contains)))
                    return true;
        return false;
    }

    /// <summary>
    /// Every publisher added here gets a platform URL, an id generator, authorization by customer
    /// id and a 1-day token lifetime.
    /// </summary>
    private static void Publisher(Dictionary<string, string?> s, Guid id, string generator, string url, params string[] extra)
    {
        var p = $"{Section}:{id}:";
        s[p + "platform:api:url"] = url;
        s[p + "customerManagement:registration:customerIdGenerator"] = generator;
        s[p + "customerManagement:authorization:custom:IsAuthorizeByCustomerId"] = "true";
        s[p + "customerManagement:authorization:customerTokenLifetime:Days"] = "1";
        foreach (var pair in extra.Select(x => x.Split('=')))
            s[p + (char.IsDigit(pair[0][0]) ? "customerManagement:registration:FormFieldValidationRules:" : "") + pair[0]] = pair[1];
    }

    private async Task<string> StartPlatform()
    {
        // Walks up from the test binary folder until it finds a folder that contains "stubs".
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            root = root.Parent!;
        // Takes the build configuration name from the folder above the base directory, for example
        // "Debug" in bin/Debug/<framework>/, so the stub is loaded from the same configuration.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(root.FullName, "stubs/PlatformApi/bin", configuration, "net10.0/PlatformApi.dll");
        var url = $"http://127.0.0.1:{FreePort()}";
        _platform = new Process { StartInfo = new("dotnet", $"\"{dll}\" --urls {url}") { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(dll) } };
        // e.Data is null when the output stream ends, and it is stored as an empty line.
        _platform.OutputDataReceived += (_, e) => { lock (_platformLog) _platformLog.Add(e.Data ?? ""); };
        _platform.Start();
        _platform.BeginOutputReadLine();
        using var http = new HttpClient();
        // Any HTTP response means the stub is up. The exception filter retries the first 100
        // failures with 100 ms pauses and lets the next one propagate.
        for (var i = 0; ; i++)
        {
            try
            {
                await http.GetAsync(url);
                return url;
            }
            catch (HttpRequestException) when (i < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    private string StartNotFound()
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        _notFound = new HttpListener();
        _notFound.Prefixes.Add(url);
        _notFound.Start();
        // The discarded task answers every request with 404 until the listener stops listening.
        _ = Task.Run(async () =>
        {
            while (_notFound.IsListening)
            {
                var context = await _notFound.GetContextAsync();
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return url;
    }

    /// <summary>
    /// Port 0 makes the OS pick a free loopback port. The listener is stopped before returning, so
    /// the caller can bind that number.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
