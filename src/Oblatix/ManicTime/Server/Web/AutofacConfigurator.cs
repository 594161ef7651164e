/*
 * Builds the server's dependency container in a fixed order. It first rejects any storage provider
 * other than SQLite for timelines and LocalDisk for screenshots. It then runs the schema script
 * against the PostgreSQL database, and only after that registers the data source, modules,
 * databases and services and builds the container. Most services are single instances, while the
 * settings snapshot, UserService, Uris and the three checkers are made anew on each resolve. The
 * caller gets the container wrapped as an IServiceProvider.
 */
using System.Reactive.Subjects;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Npgsql.NameTranslation;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Persistence;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Preferences;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Builds the program's one container, after applying the server database schema.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
{
    public IServiceProvider Configure()
    {
        var snapshot = appSettings.GetSnapshot();
        // An unset setting falls back to the startup service's default name, which must then match
        // the supported name too.
        AssertProvider(snapshot.Get<string>("timelinesStorageProvider") ?? StorageConfigurationStartupService.DefaultProviderName, "SQLite");
        AssertProvider(snapshot.Get<string>("screenshotsStorageProvider") ?? ScreenshotStorageConfigurationService.DefaultProviderName, "LocalDisk");

        var services = new ServiceCollection();
        services.AddLogging(logging =>
        {
            // When no log writer has been set yet, logging has no provider and its entries go
            // nowhere.
            if (ApplicationLog.Writer != null)
            {
                logging.AddProvider(ApplicationLog.Writer);
            }
        });

        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        // Each resolve takes a new snapshot, so a service sees the settings committed as of its
        // creation.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(TimeProvider.System);
        var connectionString = snapshot.Get<string>("database.connectionString");
        // The schema script runs once here, on its own data source that is disposed before the
        // application's data source is built; Schema.sql must sit in the program folder.
        using (var schemaDataSource = NpgsqlDataSource.Create(connectionString))
        {
            schemaDataSource.CreateCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"))).ExecuteNonQuery();
        }

        var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
        // Lets Npgsql read and write ServerUserOperation as the PostgreSQL enum named by
        // UserService; the null translator keeps the .NET member names unchanged as labels.
        dataSourceBuilder.MapEnum<ServerUserOperation>(UserService.HasOperationServerUserOperationTypeName, new NpgsqlNullNameTranslator());
        builder.RegisterInstance(dataSourceBuilder.Build());
        builder.RegisterModule<ClientServicesModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterType<InstallAdministrator>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<Uris>().As<IUris>();
        builder.RegisterType<ClientSettingsRepository>().SingleInstance();
        builder.RegisterType<DocumentVersionTokenProvider>().SingleInstance();
        builder.RegisterType<ServerDatabase>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<UserService>().AsSelf().As<IUserService>();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<Subject<TeamSaved>>().As<ISubject<TeamSaved>>().As<IObservable<TeamSaved>>().SingleInstance();
        foreach (var type in new[]
                 {
                     typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase),
                     typeof(NotificationService), typeof(TagCombinationListDatabase), typeof(AssignmentUpdaterFactory),
                     typeof(ScreenshotsDiagnosticsService), typeof(ServerSettingsService), typeof(MailingService), typeof(SqliteStorage),
                     typeof(TimelineLockService), typeof(TagImportService), typeof(ServerTagTimelineService), typeof(DocumentDatabase),
                 })
        {
            // Each listed type is registered as itself, as one shared instance.
            builder.RegisterType(type).SingleInstance();
        }

        builder.RegisterType<SqliteTimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ErrorHelper>();
        builder.RegisterType<VisibleUsersChecker>();
        builder.RegisterType<TeamMembersChecker>();
        // Multitenancy is read from the snapshot taken at the start of Configure and the provider
        // is a single instance, so a later change takes effect only when Configure runs again.
        builder.Register<IWebCatApiKeyProvider>(c => snapshot.MultitenancyEnabled()
            ? c.Resolve<CloudWebCatApiKeyProvider>()
            : new Md5WebCatApiKeyProvider(c.Resolve<IServiceProvider>())).SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();

        IContainer container = null;
        // The container registers itself. The lambda reads the variable only when it is resolved,
        // and by then Build has assigned it. ExternallyOwned stops the container from disposing
        // itself.
        builder.Register(_ => container).As<IContainer>().ExternallyOwned();
        container = builder.Build();

        return new AutofacServiceProvider(container);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "sqlite" against "SQLite" throws a
    /// NotSupportedException naming both.
    /// </summary>
    private static void AssertProvider(string name, string supported)
    {
        if (name != supported)
        {
            throw new NotSupportedException($"Storage provider {name} is not available; {supported} is.");
        }
    }
}
