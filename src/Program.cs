using System.Reflection;
using Microsoft.AspNetCore.Authentication.Cookies;
using PublisherBackend.ConfigHub.Client.DependencyInjection;
using Core.WebHostBuilding.WebApplicationBuilderExtensions;
using FluentValidation;
using MediatR.Extensions.Microsoft.DependencyInjection;
using PublisherBackend.TokenRetriever.App;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.TokenAuthentication;
using PublisherBackend.TokenRegistration.Commands;
using PublisherBackend.TokenRetriever.App.Infrastructure.Cache;
using PublisherBackend.TokenRetriever.Contracts;
using Core.Authentication.Cookies.HttpContextAccessor;
using Core.RabbitMqTransport.DependencyInjection;
using Core.RedisStorage;
using Core.Serialization.Newtonsoft;
using PublisherBackend.AccrualManagement.Client.RabbitMq.DependencyInjection;
using PublisherBackend.CustomerManagement.Client.RabbitMq.DependencyInjection;
using PublisherBackend.CustomerManagement.Contracts.MediatR.Rpc.CustomerManagement;
using PublisherBackend.TokenManagement.Client.DependencyInjection;
using PublisherBackend.SettingsManagement.Client;
using AccrualManagement.Client.DependencyInjection;
using Microsoft.AspNetCore.HttpOverrides;
using PublisherBackend.ConfigHub.Client.Constants;
using Core.WebHostBuildingDebug.WebApplicationBuilderExtensions;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using PublisherBackend.AccrualManagement.Contracts.MediatR.Rpc.AccrualManagement;
using PublisherBackend.ConfigHub.Client.PublisherId;
using PublisherBackend.CustomerManagement.CustomContactFields;
using PublisherBackend.CustomerManagement.Commands.CreateCustomProfile;
using PublisherBackend.CustomerManagement.Commands.CreatePubSpecificProfile;
using PublisherBackend.CustomerManagement.Commands.CreateRegistrationProfile;
using PublisherBackend.CustomerManagement.Commands.GenerateCustomerToken;
using PublisherBackend.CustomerManagement.Commands.GetCustomerPublisherBinding;
using PublisherBackend.CustomerManagement.Commands.SetNotificationTypeForCustomerToken;
using PublisherBackend.CustomerManagement.Commands.UpdateNotificationGroupStatuses;
using PublisherBackend.CustomerManagement.Commands.LandingActions;
using PublisherBackend.CustomerManagement.Commands.PostbackActions;
using PublisherBackend.CustomerManagement.Commands.PmChangeParams;
using PublisherBackend.CustomerManagement.Commands.PmUnsubscribe;
using PublisherBackend.CustomerManagement.Commands.PromoCode;
using PublisherBackend.CustomerManagement.Commands.JalvevoUnsubscribe;
using PublisherBackend.CustomerManagement.Commands.SendNewPhoneVerificationCode;
using PublisherBackend.CustomerManagement.Commands.CreateCustomProfileV2;
using PublisherBackend.CustomerManagement.CustomContactFields.V2;
using PublisherBackend.CustomerManagement.Queries.GetCustomerById;
using PublisherBackend.CustomerManagement.Queries.GetCustomerCountInGroup;
using PublisherBackend.CustomerManagement.Queries.GetCustomerProfileCheck;
using PublisherBackend.CustomerManagement.Queries.GetCustomerProfileById;
using PublisherBackend.CustomerManagement.Queries.GetFullCustomerProfileById;
using PublisherBackend.CustomerManagement.Queries.GetUniversalLink;
using PublisherBackend.CustomerManagement.Queries.GetUniversalLinkV2;
using PublisherBackend.CustomerManagement.Queries.GroupHandling;
using PublisherBackend.CustomerManagement.Queries.GetUniversalLinkByJalvevoData;
using PublisherBackend.CustomerManagement.Queries.SearchCustomersOfPublisher;
using PublisherBackend.CustomerManagement.Queries.GetLandingPixel;
using PublisherBackend.CustomerManagement.Queries.GetFbPixel;
using PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo;
using PublisherBackend.TokenRetriever.App.Application.Commands.PromoCode;
using PublisherBackend.TokenRetriever.App.Application.Commands.TryDecryptPromoCode;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;
using PublisherBackend.TokenRetriever.App.Application.Commands.DeleteCurrentToken;
using PublisherBackend.TokenRetriever.App.Application.Commands.EncryptJalvevoCiphertext;
using PublisherBackend.TokenRetriever.App.Application.Commands.EncryptPromoCode;
using PublisherBackend.TokenRetriever.App.Application.Commands.TryLandToCurrentCustomer;
using PublisherBackend.TokenRetriever.App.Application.Commands.LandCustomer;
using PublisherBackend.TokenRetriever.App.Application.Commands.LoginCustomer;
using PublisherBackend.TokenRetriever.App.Application.Commands.LogoutUser;
using PublisherBackend.TokenRetriever.App.Application.Commands.PmMassUnsubscribe;
using PublisherBackend.TokenRetriever.App.Application.Commands.PrepareProfileForRegistration;
using PublisherBackend.TokenRetriever.App.Application.Commands.PhoneManagement.SendPhoneVerificationCode;
using PublisherBackend.TokenRetriever.App.Application.Commands.PromoCodeInput;
using PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer;
using PublisherBackend.TokenRetriever.App.Application.Commands.RegisterUser;
using PublisherBackend.TokenRetriever.App.Application.Commands.RegistrationActivation;
using PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;
using PublisherBackend.TokenRetriever.App.Application.Commands.StaticAuthentication;
using PublisherBackend.TokenRetriever.App.Application.Commands.ThirdPartyAuthRedirect;
using PublisherBackend.TokenRetriever.App.Application.KonturComing;
using PublisherBackend.TokenRetriever.App.Application.Queries.GetCommunicationCancelPageUrl;
using PublisherBackend.TokenRetriever.App.Application.Queries.GetHeadlineName;
using PublisherBackend.TokenRetriever.App.Application.Queries.GetCustomerActivityByPromoCode;
using PublisherBackend.TokenRetriever.App.Application.Queries.TryDecryptJalvevoCiphertext;
using PublisherBackend.TokenRetriever.App.Application.ResetPassword;
using PublisherBackend.TokenRetriever.App.Consumers.PlatformEventsSending;
using PublisherBackend.TokenRetriever.App.Controllers;
using PublisherBackend.TokenRetriever.App.Controllers.SocialMedia;
using PublisherBackend.TokenRetriever.App.Controllers.TelegramBot;
using PublisherBackend.TokenRetriever.App.Infrastructure;
using PublisherBackend.TokenRetriever.App.Infrastructure.CustomerProfileUpdate;
using PublisherBackend.TokenRetriever.App.Infrastructure.Middleware;
using PublisherBackend.TokenRetriever.App.Infrastructure.PromoCode;
using PublisherBackend.TokenRetriever.App.MappingProfiles;
using Core.CustomerCampaigns.Contracts.Options;
using Core.CustomerCampaigns.Contracts;
using PublisherBackend.TokenRetriever.App.Application.Commands.AuthenticationByEmail;
using PublisherBackend.TokenRetriever.App.Application.Commands.DeletePassword;
using PublisherBackend.TokenRetriever.App.Application.Commands.LandToRedirectUrl;
using PublisherBackend.TokenRetriever.App.Application.Commands.LoadJalvevoData;
using PublisherBackend.TokenRetriever.App.Application.Commands.PhoneManagement.AddPhone;
using PublisherBackend.TokenRetriever.App.Application.Queries.GetExpirationDate;
using PublisherBackend.TokenRetriever.App.Application.Queries.GetHeadlineNames;
using PublisherBackend.TokenRetriever.App.Application.Queries.GetTransitionLinkUrl;
using PublisherBackend.TokenRetriever.App.Application.Queries.TransitionToWebsite;
using PublisherBackend.TokenRetriever.App.Infrastructure.DataTransformation.Post;
using PublisherBackend.CustomerManagement.Contracts.MediatR.Rpc.JalvevoProcessingFlow;
using PublisherBackend.TokenRetriever.App.Controllers.Frontend;
using PublisherBackend.TokenRetriever.App.Controllers.Oto;
using PublisherBackend.TokenRetriever.App.Controllers.Utm;

/// <summary>
/// Entry point of the token retriever web app: registers services, then builds the request pipeline
/// and runs it until shutdown.
/// </summary>
internal class Program
{
    private static async Task Main(string[] args)
    {
        // The base builder reads settings under "PublisherBackend:TokenRetrieverApp" and uses the
        // executing assembly and the current directory as its roots.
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
        // AutoMapper loads profiles from the assembly that contains
        // NotificationGroupStatusMappingProfile.
        builder.Services.AddAutoMapper(typeof(NotificationGroupStatusMappingProfile));

        builder.Services.AddDefaultSerializerSettingsProvider();

        // The transport and its health check are registered first because the RabbitMQ clients
        // below send over it.
        builder.Services.AddRabbitMqTransport(builder.Configuration);
        builder.Services.AddCoreRabbitMqTransportHealthCheck();

        builder.Services.AddAccrualManagementRabbitMqClient();
        builder.Services.AddConfigHubRabbitMqClient();
        builder.Services.AddCustomerManagementRabbitMqClient();

        builder.Services.AddTokenAuthentication();

        builder.Services.AddTokenManagementRabbitMqClient();
        builder.Services.AddSettingsManagementClient("PublisherBackend:SettingsAppApi");
        // Jalvevo encryption options bind from "TokenRetriever:Encryption:Jalvevo"; the promo
        // options below bind from a separate section.
        builder.Services.Configure<X509DataProtectionServiceOptions>(
            builder.Configuration.GetSection("TokenRetriever:Encryption:Jalvevo"));

        builder.Services.AddControllers();

        builder.Services.AddControllersWithViews();

        builder.Services.AddScoped<IKeysProvider, KeysProvider>();
        builder.Services.AddSingleton<IKeysService, KeysService>();
        builder.Services.AddSingleton<IPayloadEncoder, PayloadEncoder>();

        // DataProtectionServiceOptions and DataProtection2Options both bind the same
        // "TokenRetriever:Encryption:Promo" section, so changing a key there affects both.
        builder.Services.Configure<DataProtectionServiceOptions>(builder.Configuration.GetSection("TokenRetriever:Encryption:Promo"));
        builder.Services.Configure<CommunicationOptions>(builder.Configuration.GetSection("TokenRetriever:Communications"));

        builder.Services.Configure<DataProtection2Options>(builder.Configuration.GetSection("TokenRetriever:Encryption:Promo"));
        builder.Services.Configure<AppReferrerOptions>(builder.Configuration.GetSection("TokenRetriever:Encryption:AppReferrer"));

        builder.Services.Configure<ResetPasswordOptions>(builder.Configuration.GetSection("TokenRetriever:ResetPassword"));

        builder.Services.AddSingleton<IPhoneRegistrationCache, PhoneRegistrationCache>();

        builder.Services.AddSingleton<IDevPublisherPhoneCache, DevPublisherPhoneCache>();

        builder.Services.AddSmsSenderApiClient();

        builder.Services.Configure<KeyValuesDictionaryOptions>(
            builder.Configuration.GetSection("TokenRetriever:KeyValuesDictionary"));

        builder.Services.AddSingleton<ICustomContactValidator, CustomContactValidator>();
        builder.Services.AddSingleton<IPublisherSelector, PublisherSelector>();

        // Unlike most sections here, this path sits under the app's base section name rather than
        // "TokenRetriever".
        builder.Services.Configure<TokenRetrieverSecretKeyGeneratorOptions>(
            builder.Configuration.GetSection("PublisherBackend:TokenRetrieverApp:SecretKeyGenerator"));

        builder.Services.AddScoped<IAppReferrerTokenService, AppReferrerTokenService>();
        builder.Services.AddScoped<IAppReferrerTokenService2, AppReferrerTokenService2>();

        builder.Services.AddHttpContextAccessor();

        // Cookie authentication is the default scheme, so UseAuthentication signs in from this
        // cookie unless an endpoint names another scheme.
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                // With sliding expiration the 30-minute lifetime restarts on activity, so an idle
                // session ends 30 minutes after its last renewal.
                options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
                options.SlidingExpiration = true;
                // HttpOnly keeps the cookie away from page scripts, and SecurePolicy Always sends
                // it only over HTTPS.
                options.Cookie.HttpOnly = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            });

        builder.Services.AddResponseCaching();

        // Development uses an in-process distributed cache, so its entries are lost on restart and
        // not shared between instances.
        if (builder.Environment.IsDevelopment())
        {
            builder.Services.AddDistributedMemoryCache();
        }
        else
        {
            // Any other environment uses Redis for IDistributedCache, with the connection string
            // from "redis:connectionString".
            builder.Services.AddStackExchangeRedisCache(
                x =>
                {
                    x.Configuration = builder.Configuration.GetValue<string>("redis:connectionString");
                });
        }

        builder.Services.AddMemoryCache();

        // These caches are singletons and take only the Redis provider, so they hold no
        // per-request state.
        builder.Services.AddSingleton<IRegistrationCacheService, RegistrationCacheService>();
        builder.Services.AddSingleton<IPasswordRecoveryCache, PasswordRecoveryCache>();
        builder.Services.AddSingleton<ICampaignCache, CampaignCache>();

        builder.Services.AddSingleton<IDuplicateRedirectCache, DuplicateRedirectCache>();
        builder.Services.AddSingleton<IJalvevoCache, JalvevoCache>();

        //Social Medias
        builder.Services.AddScoped<PublisherBackend.TokenRetriever.App.Controllers.SocialMedia.Vkontakte.VkontakteHandler>();
        builder.Services.AddScoped<PublisherBackend.TokenRetriever.App.Controllers.SocialMedia.Vkontakte.VkontakteController>();
        builder.Services.AddScoped<PublisherBackend.TokenRetriever.App.Controllers.SocialMedia.Ok.OkHandler>();
        builder.Services.AddScoped<PublisherBackend.TokenRetriever.App.Controllers.SocialMedia.Ok.OkController>();
        builder.Services.AddScoped<PublisherBackend.TokenRetriever.App.Controllers.SocialMedia.Google.GoogleHandler>();
        builder.Services.AddScoped<PublisherBackend.TokenRetriever.App.Controllers.SocialMedia.Google.GoogleController>();

        //TelegramBot
        builder.Services.AddScoped<TelegramBotHandler>();
        builder.Services.AddScoped<TelegramBotController>();

        builder.Services.AddScoped<IMakeHandlersLibrary, MakeHandlersLibrary>();
        builder.Services.AddSingleton<IMakeHandlersLibraryCache, MakeHandlersLibraryCache>();

        builder.Services.Configure<MakeLibraryOptions>(builder.Configuration.GetSection("TokenRetriever:MakeHandlersLibrary"));

        builder.Services.AddStaticResponseRedirect();
        builder.Services.AddResponseCookieManager();

        builder.Services
            .AddSingleton<RestorePasswordCreateResultFactory>()
            .AddSingleton<ResetPasswordCreateResultFactory>();

        builder.Services.AddValidatorsFromAssemblyContaining<ResetPasswordValidator>();
        builder.Services.AddValidatorsFromAssemblyContaining<RestorePasswordValidator>();
        builder.Services.AddValidatorsFromAssemblyContaining<PublisherBackend.TokenRetriever.App.Application.PromoCode.PromoCodeValidator>();

        builder.Services.AddScoped<IJalvevoLpCurrentSettingsOptionsResolver, JalvevoLpCurrentSettingsOptionsResolver>();

        builder.Services.AddChangeDeviceScenarioEvent();

        builder.Services.AddAccrualManagementClient("PublisherBackend:TokenRetrieverApp:AccrualManagementClientOptions");

        // The OK adapter gets a fixed base address, so its relative request paths resolve under
        // that API root.
        builder.Services
            .AddHttpClient<OkHttpClientAdapter>()
            .ConfigureHttpClient(x => x.BaseAddress = new Uri("https://cp.redsms.ru/api/"));

        builder.Services
            .AddHttpClient<TelegramBotHttpClient>();

        builder.Services.AddHttpClient<IKonturRefferalService, KonturRefferalService>();

        // Named client "11" points at localhost; consumers must ask the factory for exactly this
        // name.
        builder.Services.AddHttpClient("11", x => x.BaseAddress = new Uri("http://localhost"));

        builder.Services.AddScoped<IApplicationInfoManager, ApplicationInfoManager>();

        // One result factory per SMS response type; the generic argument picks which one is
        // injected.
        builder.Services.AddSingleton<IMessageSendResultFactory<WebSmsSendResponse.RequestItem>, WebSmsMessageSendResultFactory>();
        builder.Services.AddSingleton<IMessageSendResultFactory<DevPublisherSmsSendResponse>, DevPublisherMessageSendResultFactory>();

        // Four implementations of one interface are added, so a single ISmsSendingResultFactory
        // resolves to the last, Brfee, while IEnumerable receives all four in this order.
        builder.Services
            .AddSingleton<ISmsSendingResultFactory, WebSmsSendingResultFactory>()
            .AddSingleton<ISmsSendingResultFactory, DevSmsSendingResultFactory>()
            .AddSingleton<ISmsSendingResultFactory, EskizSmsSendingResultFactory>()
            .AddSingleton<ISmsSendingResultFactory, BrfeeSmsSendingResultFactory>();

        builder.Services.AddScoped<IRegistrationActivationTypesResolver, RegistrationActivationTypesResolver>();

        builder.Services.AddPublisherTokenDataMiddleware();

        builder.Services
            .AddServices<IRegistrationActivationNeedChecker, RegistrationActivationNeedChecker>();

        builder.Services.AddSecurityCookieServices();

        builder.Services.AddSingleton<ISmsSenderService, SmsSenderService>();

        builder.Services.AddConfigHubClient("PublisherBackend:TokenRetrieverApp:ConfigHubClientOptions");

        // No services can be added after Build.
        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (app.Environment.IsProduction())
        {
            app.UseResponseCaching();

            app.UseHsts();
        }

        app.UseForwardedHeaders();

        app.UseStaticFiles();

        app.UseHealthChecks("/health-checks/healthy");

        // Routing must come before authentication and authorization, so those see the selected
        // endpoint and its attributes.
        app.UseRouting();

        app.UseAuthentication();
        app.UseAuthorization();

        app.MapControllers();

        app.UseCookiePolicy();

        // These extensions return the app, so they chain and run in this order.
        app
            .UseHttpsRedirectionToConfiguredPort()
            .UseRpcConsistencyTokenChecks();

        await app.RunAsync();
    }
}
