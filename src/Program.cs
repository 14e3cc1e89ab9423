/*
 * Builds and starts the web host in three stages: registering services, ensuring the database
 * schema exists, then configuring and running the request pipeline. Controllers send commands
 * through MediatR, with a validation pipeline behavior around each handler and validators found by
 * assembly scanning. Messaging goes through RabbitMQ clients, and short-lived registration and
 * password-recovery state through a shared Redis connection. Relational data is stored in
 * PostgreSQL via Entity Framework Core. Cookie authentication and session are set up as well.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authentication.Cookies;
using PublisherBackend.ConfigHub.Client.DependencyInjection;
using Core.WebHostBuilding.WebApplicationBuilderExtensions;
using FluentValidation;
using PublisherBackend.TokenRetriever.App;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.TokenAuthentication;
using PublisherBackend.TokenRetriever.App.Infrastructure.Cache;
using PublisherBackend.TokenRetriever.Contracts;
using Core.RabbitMqTransport.DependencyInjection;
using Core.RedisStorage;
using Core.Serialization.Newtonsoft;
using PublisherBackend.AccrualManagement.Client.RabbitMq.DependencyInjection;
using PublisherBackend.CustomerManagement.Client.RabbitMq.DependencyInjection;
using PublisherBackend.TokenManagement.Client.DependencyInjection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using PublisherBackend.ConfigHub.Client.PublisherId;
using PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;
using PublisherBackend.TokenRetriever.App.Application.Commands.DeleteCurrentToken;
using PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer;
using PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;
using PublisherBackend.TokenRetriever.App.Controllers;
using PublisherBackend.TokenRetriever.App.Infrastructure;
using Core.CustomerCampaigns.Contracts;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var builder = BaseWebApplicationBuilder.CreateBuilder(new WebApplicationBuilderOptions
        {
            Args = args,
            Assembly = Assembly.GetExecutingAssembly(),
            RootPath = @"./",
            BaseSectionName = "PublisherBackend:TokenRetrieverApp"
        });

        // MediatR scans the assembly holding DaltaTecController, so request handlers must live in
        // this assembly to be found by Send.
        builder.Services.AddMediatR(typeof(DaltaTecController).Assembly);
        // Registered as an open generic, so every request/response pair sent through MediatR gets
        // a ValidationBehavior wrapping its handler.
        builder.Services.AddTransient(typeof(IPipelineBehavior<,>), typeof(ValidationBehavior<,>));

        builder.Services.AddDefaultSerializerSettingsProvider();

        builder.Services.AddRabbitMqTransport(builder.Configuration);
        builder.Services.AddCoreRabbitMqTransportHealthCheck();

        builder.Services.AddAccrualManagementRabbitMqClient();
        builder.Services.AddCustomerManagementRabbitMqClient();

        builder.Services.AddTokenManagementRabbitMqClient();

        // Stops MVC from treating non-nullable reference-type parameters and properties as
        // required, so a missing string binds as null instead of failing model validation.
        builder.Services.AddControllers(x => x.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddNewtonsoftJson();

        builder.Services.AddControllersWithViews();

        builder.Services.AddHttpContextAccessor();

        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                // With sliding expiration the cookie is reissued with a fresh 30-minute window
                // once a request arrives after more than half of the current window has passed.
                options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
                options.SlidingExpiration = true;
                options.Cookie.HttpOnly = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            });

        builder.Services.AddResponseCaching();

        // Session state is stored in the registered IDistributedCache. That cache lives in process
        // memory in Development and in Redis in other environments.
        if (builder.Environment.IsDevelopment())
        {
            builder.Services.AddDistributedMemoryCache();
        }
        else
        {
            builder.Services.AddStackExchangeRedisCache(
                x =>
                {
                    x.Configuration = builder.Configuration.GetValue<string>("redis:connectionString");
                });
        }

        builder.Services.AddMemoryCache();
        builder.Services.AddSession();

        builder.Services.AddDbContext<PublisherBackendDbContext>(
            x => x.UseNpgsql(builder.Configuration.GetConnectionString("PublisherBackend")));
        // One provider is shared by both cache services below. They are singletons, so each keeps
        // the database handle it gets at construction for the whole process lifetime.
        builder.Services.AddSingleton<IRedisDatabaseProvider>(
            new RedisDatabaseProvider(builder.Configuration.GetValue<string>("redis:connectionString")!));

        builder.Services.AddSingleton<IRegistrationCacheService, RegistrationCacheService>();
        builder.Services.AddSingleton<IPasswordRecoveryCache, PasswordRecoveryCache>();

        // Each call scans the assembly containing its marker type and registers every validator it
        // finds there.
        builder.Services.AddValidatorsFromAssemblyContaining<PublisherBackend.TokenRetriever.App.Application.Commands.ResetPassword.Validator>();
        builder.Services.AddValidatorsFromAssemblyContaining<RestorePasswordCommandValidator>();

        builder.Services.AddHttpClient("11", x => x.BaseAddress = new Uri("http://localhost"));

        builder.Services.AddConfigHubClient("PublisherBackend:TokenRetrieverApp:ConfigHubClientOptions");

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            // A scope is needed because the DbContext is registered as scoped. EnsureCreatedAsync
            // builds the schema from the model only when the database does not exist, and it
            // neither applies migrations nor alters an existing schema.
            await scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>().Database.EnsureCreatedAsync();
        }

        // Configure the HTTP request pipeline.
        if (app.Environment.IsProduction())
        {
            app.UseResponseCaching();

            app.UseHsts();
        }

        app.UseForwardedHeaders();

        app.UseStaticFiles();

        // Answers health probes at this fixed path, before routing or authentication run.
        app.UseHealthChecks("/health-checks/healthy");

        app.UseRouting();

        // Authentication must follow routing so endpoint metadata is available, and authorization
        // must follow authentication so it sees the signed-in user.
        app.UseAuthentication();
        app.UseAuthorization();

        app.UseSession();

        app.MapControllers();

        app.UseCookiePolicy();

        // Runs the host until shutdown is requested.
        await app.RunAsync();
    }
}
