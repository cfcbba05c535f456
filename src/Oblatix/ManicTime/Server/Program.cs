/*
 * Starts the server. It builds an Autofac container for the program's services and makes it the
 * parent of the scope that ASP.NET Core resolves framework services from. Before anything can use
 * them, it sets static hooks: the encryption key, the application logger, the directory user
 * finder and the server settings. In a short-lived scope it then creates the database and the
 * administrator if they are missing. Last, it installs a pipeline in which an error-mapping
 * middleware wraps authentication, authorization and the controllers. The container is built
 * before the web host so that data protection and the startup steps can resolve from it directly.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The configuration is read when a component is first resolved, so values added after
        // this point (command line, tests) are seen.
        IConfiguration configuration = builder.Configuration;

        var containerBuilder = new ContainerBuilder();
        containerBuilder.RegisterInstance(configuration);
        // A single logger factory reads the Logging section and writes to the console; every
        // ILogger<T> and the Application logger come from it.
        containerBuilder.RegisterInstance(LoggerFactory.Create(l => l.AddConfiguration(configuration.GetSection("Logging")).AddConsole()));
        containerBuilder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        containerBuilder.RegisterInstance(TimeProvider.System);
        containerBuilder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        containerBuilder.RegisterType<GlobalAppSettings>().SingleInstance();
        // No lifetime is given, so each resolve loads a new snapshot from the settings files as
        // they are at that moment.
        containerBuilder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        containerBuilder.RegisterType<FileXmlRepository>().SingleInstance();
        // One context per lifetime scope is registered as both DbAdminDataContext and
        // DbDataContext, so all services in a scope share its change tracker; server.db sits in
        // the data directory.
        containerBuilder.Register(c => new DbAdminDataContext(new DbContextOptionsBuilder()
                .UseSqlite("Data Source=" + Path.Combine(c.Resolve<GlobalAppSettings>().DataDir, "server.db")).Options))
            .AsSelf().As<DbDataContext>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<LicenseCatalog>().SingleInstance();
        containerBuilder.RegisterType<LicenseResolver>().SingleInstance();
        containerBuilder.RegisterType<LicenseWriter>().SingleInstance();
        containerBuilder.RegisterModule<ManicTimeAuthenticationModule>();
        containerBuilder.RegisterType<RequestMediator>();
        // Each concrete type in this assembly that implements IRequestHandler<TRequest, TResponse>
        // is registered under that closed interface.
        containerBuilder.RegisterAssemblyTypes(typeof(Program).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>));
        containerBuilder.RegisterModule<MyTimelinesModule>();
        containerBuilder.RegisterType<TimelineService>().As<ITimelineService>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<ServerTagTimelineService>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<TagImportService>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<TimelineLockService>().SingleInstance();
        containerBuilder.RegisterType<TokenGenerator>().SingleInstance();
        containerBuilder.RegisterType<DependencyInjectionContainer>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // The directory: the program's own on Windows (RegisterActiveDirectory), elsewhere the stand-in's file.
        containerBuilder.RegisterActiveDirectory();
        // On Windows the finder is the directory API registered just above, so both service types
        // resolve to the same instance.
        if (OperatingSystem.IsWindows())
            containerBuilder.Register(c => c.Resolve<IActiveDirectoryApi>()).As<IWindowsUserFinder>().SingleInstance();
        else
            containerBuilder.RegisterType<FileWindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        containerBuilder.RegisterType<ActiveDirectoryAuthentication>().SingleInstance();
        containerBuilder.RegisterType<ServerRoleDatabase>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<TeamDatabase>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<LeaveService>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<LeaveTypeDatabase>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<AnnualLeaveDatabase>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<NotificationService>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<TagCombinationListDatabase>().InstancePerLifetimeScope();
        containerBuilder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        containerBuilder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        // The constructor takes the services; the database context and the directory sign-in are properties.
        containerBuilder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope().PropertiesAutowired();
        var container = containerBuilder.Build();

        // The framework's services live in a child scope of the program's container.
        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
        // A null result answers 200 with JSON null (no 204), as the licence page's GET does without a licence.
        builder.Services.AddControllers(o => o.OutputFormatters.RemoveType<Microsoft.AspNetCore.Mvc.Formatters.HttpNoContentOutputFormatter>()).AddNewtonsoftJson();
        builder.Services.AddDataProtectionKeyManagement(container);
        ManicTimeAuthenticationModule.AddCookieAuthentication(builder.Services);
        builder.Services.AddApplicationInsightsTelemetry();
        builder.Services.Configure<AppInsightsSamplingSettings>(configuration.GetSection(nameof(AppInsightsSamplingSettings)));

        var app = builder.Build();

        // The decoded key and vector are set once, as statics, for XML encryption and for
        // SecretProtector, which UserDatabase uses to protect lock secrets. They are set before
        // app.Run, so no request can run without them.
        var key = CharCodeDecoder.DecodeString(configuration["DataProtection:Key"]);
        var vector = CharCodeDecoder.DecodeString(configuration["DataProtection:Vector"]);
        XmlAesEncryption.SetEncryptionKey(key);
        XmlAesEncryption.SetInitializationVector(vector);
        SecretProtector.UseKey(key, vector);
        ApplicationLog.Logger = container.Resolve<ILoggerFactory>().CreateLogger("Application");
        WindowsUser.Finder = container.Resolve<IWindowsUserFinder>();
        // The seat limit is the resolved licence's, or the trial's when none resolves.
        var licenseResolver = container.Resolve<LicenseResolver>();
        // The seat limit is passed as a delegate, so the licence is resolved each time the
        // delegate runs rather than once here. For example, when Resolve returns null the limit is
        // 5, the trial's.
        ServerContext.AppSettings = new ServerAppSettings(configuration, () => licenseResolver.Resolve()?.Key.MaxSeats ?? LicenseResult.TrialSeats);
        // The folder is created first because server.db lives in it and SQLite does not create
        // missing folders.
        Directory.CreateDirectory(container.Resolve<GlobalAppSettings>().DataDir);
        // A scope of its own, so the context it creates is disposed when setup ends.
        using (var scope = container.BeginLifetimeScope())
        {
            // EnsureCreated builds the schema only when the database does not exist; an existing
            // database is left as it is.
            scope.Resolve<DbDataContext>().Database.EnsureCreated();
            // Blocks on the async call, since Main is synchronous.
            ManicTimeAuthenticationModule.CreateAdministratorAsync(scope, configuration).GetAwaiter().GetResult();
        }

        app.ConfigureAppInsights();
        // Registered first, so it catches exceptions from authentication, authorization and
        // controllers alike.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or NotFoundException or OperationValidationException or ArgumentException && !context.Response.HasStarted)
            {
                // The filter passes only the four exception types, and only while the response has
                // not started; any other exception propagates. For example, the
                // UnauthorizedAccessException from AssertAuthorized becomes 403 with an error of
                // "Operation EditSettings is not allowed.", and OperationValidationException or
                // ArgumentException become 400.
                context.Response.StatusCode = e switch
                {
                    UnauthorizedAccessException => StatusCodes.Status403Forbidden,
                    NotFoundException => StatusCodes.Status404NotFound,
                    _ => StatusCodes.Status400BadRequest,
                };
                await context.Response.WriteAsJsonAsync(new { error = e.Message });
            }
        });
        // Authentication must run before authorization so the user is known when access is
        // checked.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}
