/*
 * Starts the plugin's two Kestrel web hosts, a main one and a legacy one, and connects them to the
 * front application. The plugin constructor hooks assembly resolution and unhandled-exception
 * reporting and loads settings into a static property. It then builds and starts each host on its
 * own, so one failing does not stop the other. Both hosts use the same Startup, whose Configure
 * runs once per host, while static locks and flags make business-service initialization and
 * CloudContext registration happen once per process. Services taken from the main host back the
 * PlaySound and PlaySoundSettings external operations and react when settings are applied.
 */
using iikoTransport.Utils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Infrastructure.Http;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.CloudApi.Client;
namespace Brarovo.Front.Api.Arrivals
{
    [Attributes.PluginLicenseModuleId(21083618)]
    public class ArrivalsPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Stays null if CreateWebHost throws; if only Start throws, the field is set but the host
        /// is not running.
        /// </summary>
        private readonly IWebHost webHost;
        /// <summary>
        /// Same rules as webHost, for the host listening on LegacyServiceAddress.
        /// </summary>
        private readonly IWebHost legacyWebHost;

        /// <summary>
        /// Set by the constructor before either host is built, because Startup.ConfigureServices
        /// reads it to register the settings object in each container.
        /// </summary>
        internal static Settings.AppSettings AppSettingsInstance { get; private set; }

        /// <summary>
        /// Service and method names under which the two external operations are registered with the
        /// front application.
        /// </summary>
        private readonly string ServiceName = "Brarovo.Front.Api.DigitalSignage.Arrivals";
        private readonly string PlaySoundMethod = "PlaySound";
        private readonly string SoundSettingsMethod = "PlaySoundSettings";

        public ArrivalsPlugin()
        {
            // Hooked before the hosts are built, so assemblies requested while building them can
            // be found in the plugin folder.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            AppSettingsInstance = Settings.AppSettingsProvider.Load(PluginContext.Integration.GetConfigsDirectoryPath());
            PluginContext.Log.Info("Plugin settings loaded: " +
                $"ServiceAddress={AppSettingsInstance.ServiceAddress}, " +
                $"LegacyServiceAddress={AppSettingsInstance.LegacyServiceAddress}, " +
                $"LogDebug={AppSettingsInstance.LogDebug}");
            // Each host is started in its own try block, so a failure is logged and the other host
            // still gets its chance to start.
            try
            {
                webHost = CreateWebHost(AppSettingsInstance);
                webHost.Start();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Unnable to start WebHost {ex}");
            }

            try
            {
                legacyWebHost = CreateLegacyWebHost(AppSettingsInstance);
                legacyWebHost.Start();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Unnable to start legacy WebHost {ex}");
            }
           // Resolved only from the main host's container. Both values are null when the main host
           // failed to build, and the legacy host's singletons are never used here.
           var externalOperationService =
           webHost?.Services.GetService<ExternalOperationService>();
            var settingsService =
                webHost?.Services.GetService<SettingsService>();

            if (externalOperationService != null)
            {
                // The lambdas capture the resolved singleton, so each operation call is forwarded
                // to the same ExternalOperationService the main host uses.
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, PlaySoundMethod, input => externalOperationService.PlaySound(input));
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, SoundSettingsMethod, input => externalOperationService.GetSoundSettings(input));
            }
            else
            {
                PluginContext.Log.Error("ExternalOperationService not resolved from DI container.");
            }

            if (externalOperationService != null && settingsService != null)
            {
                // The revision argument is ignored, and the notification runs on the thread pool,
                // so whoever raises SettingsApplied does not wait for it.
                settingsService.SettingsApplied += revision =>
                {
                    Task.Run(() => externalOperationService.NotifyDigitalVoiceSettingsChanged());
                };
            }
        }

        public static IWebHost CreateWebHost(Settings.AppSettings appSettings)
        {
            // Falls back to the executing assembly when there is no entry assembly, so the content
            // root is still a real folder.
            var entryPath = Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;
            var directory = Path.GetDirectoryName(entryPath);
            var serviceAddress = appSettings.ServiceAddress;
            return new WebHostBuilder()
                .UseKestrel()
                .UseContentRoot(directory)
                .UseUrls(serviceAddress)
                .UseStartup<Startup>()
                .Build();
        }

        /// <summary>
        /// This uses the same Startup as the main host, so Startup.Configure runs once per host.
        /// The content root is wwwroot/legacy under the plugin folder.
        /// </summary>
        public static IWebHost CreateLegacyWebHost(Settings.AppSettings appSettings)
        {
            var pathToContentRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location), "wwwroot", "legacy");
            var serviceAddress = appSettings.LegacyServiceAddress;
            return new WebHostBuilder()
                .UseKestrel()
                .UseContentRoot(pathToContentRoot)
                .UseUrls(serviceAddress)
                .UseStartup<Startup>()
                .Build();
        }

        /// <summary>
        /// Unhooks both AppDomain handlers, then disposes each host that was built; the null checks
        /// cover hosts whose creation failed.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            webHost?.Dispose();
            legacyWebHost?.Dispose();
        }

        /// <summary>
        /// Reports every unhandled exception in the domain with the same generic plugin error
        /// message; the exception itself is not logged here.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eargs)
        {
            PluginContext.Operations.AddErrorMessage(Properties.Resources.PluginErrorMessage, Properties.Resources.PluginErrorTitle);
        }

        /// <summary>
        /// Returning null hands the request on to other resolvers, and that happens on a missing
        /// folder, a missing file or any exception.
        /// </summary>
        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new AssemblyName(args.Name).Name;
                var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location);
                if (folder == null) return null;
                // System.Reactive is kept in the lib subfolder, so that is where it is looked for.
                var completePath = assemblyName == "System.Reactive" ? folder + "/lib/System.Reactive.dll" : folder + "/" + assemblyName + ".dll";
                // Не существующий файл просим ассамблировать другой ассамблировщик 
                if (!File.Exists(completePath)) return null;
                return Assembly.LoadFrom(completePath);
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning and swallowed, so resolution failures never
                // escape the AssemblyResolve event.
                PluginContext.Log.Warn($"ResolveAssembly error: {ex}");
                return null;
            }
        }
    }

    /// <summary>
    /// Used by both hosts, so ConfigureServices builds a separate container per host and every
    /// AddSingleton gives one instance per host, not per process.
    /// </summary>
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSignalR();
            services.AddSingleton<PluginLogger>();
            // This and the other registrations that use a static Instance are resolved through
            // that property rather than built by the container, so both hosts get what the
            // property returns.
            services.AddSingleton<Models.ArrivalsScreen>(_ => Models.ArrivalsScreen.Instance);
            services.AddSingleton<ArrivalsScreenLauncher>();
            services.AddSingleton<NotifiersService>();
            services.AddSingleton<OrderCacheService>();
            services.AddSingleton<ButtonService>();
            services.AddSingleton<SoundFileRegistry>();
            services.AddSingleton<SoundPlayService>();
            services.AddSingleton<SoundSettingsProvider>();
            services.AddSingleton<ExternalOperationService>();
            services.AddSingleton<Models.TerminalSettings>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<DecimalToMoneyConverter>();
            services.AddSingleton<ArrivalsOrderFactory>();
            services.AddSingleton(_ => ScreenSettingsStore.Instance);
            services.AddSingleton<OrderAppearanceStore>();
            services.AddSingleton<OrderStatusChangeStore>();
            services.AddSingleton<Services.Interfaces.IRestaurantSettingsProvider, RestaurantSettingsProvider>();
            services.AddSingleton<Services.OrderSelection.ScreenOrderSelector>();
            services.AddSingleton(_ => Services.OrderSelection.DisplayOrderLog.Instance);
            services.AddSingleton(_ => ClientSnapshotLog.Instance);

            // Both the factory and ResourcesService are rooted at the front application's data
            // storage directory.
            var dataContextFactory = new Storage.DataContextFactory(PluginContext.Integration.GetDataStorageDirectoryPath());
            services.AddSingleton(dataContextFactory);
            services.AddSingleton<Services.Interfaces.IResourcesService>(provider =>
                {
                    var logger = provider.GetService<PluginLogger>();
                    return new ResourcesService(PluginContext.Integration.GetDataStorageDirectoryPath(), logger);
                }
            );
            // AppSettingsInstance поднимается в точке входа плагина до создания IWebHost.
            // Если ConfigureServices выполнится в обход этой инициализации,
            // используем дефолтные настройки вместо null, чтобы DI не падал.
            var effectiveSettings = ArrivalsPlugin.AppSettingsInstance ?? new Settings.AppSettings();
            // When the plugin constructor ran first, both hosts register this same settings
            // object.
            services.AddSingleton(effectiveSettings);
            services.AddHttpClient();
            // Transient, so a new client and screenshot service is created on every resolution.
            services.AddTransient<ArrivalsImagesClient>();
            services.AddTransient<ScreenshotService>();
            services.AddSingleton<ArrivalsWebApi>();
            services.AddSingleton<CloudContext>();
            services.AddSingleton<Settings.AppSettingsProvider>();
            // Controllers are registered as services, so their constructor dependencies come from
            // this host's container.
            services.AddMvcCore().AddControllersAsServices().AddJsonFormatters(x => x.Initialize());
        }

        /// <summary>
        /// The main and legacy IWebHost run in the same AppDomain, each with its own ServiceProvider,
        /// so CloudContext registration is guarded by a static lock and flag.
        /// </summary>
        private static readonly object cloudRegistrationSync = new object();
        /// <summary>
        /// Set only after Register succeeds or reports an existing registration, so any other
        /// ArgumentException leaves it false and the next host's Configure tries again.
        /// </summary>
        private static bool cloudContextRegistered;

        /// <summary>
        /// One-time initialization of business services shared by the main and legacy IWebHost.
        /// </summary>
        private static readonly object businessInitSync = new object();
        /// <summary>
        /// Set only after every step in the block succeeds, so an exception in any step leaves it
        /// false and the next host's Configure runs the whole sequence again.
        /// </summary>
        private static bool businessInitialized;

        /// <summary>
        /// Runs once per host and builds its request pipeline: default files, static files with
        /// cache headers, the SignalR hub, then MVC. After that it does the once-per-process work
        /// guarded by the static locks.
        /// </summary>
        public void Configure(IApplicationBuilder app, IApplicationLifetime appLifetime)
        {
            // Runs for every host, so the registry receives the hub context of both the main and
            // the legacy host.
            CustomerScreenHubRegistry.Register(app.ApplicationServices.GetRequiredService<IHubContext<ArrivalsScreenHub, Hubs.Interfaces.IArrivalsScreenHubClient>>());

            // Must come before UseStaticFiles, because it only rewrites a folder request such as
            // "/" to its default document, which UseStaticFiles then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = response =>
                {
                    // The header is set only when the policy returns a value; otherwise the
                    // response keeps the default headers.
                    var cacheControl = ClientCachePolicy.GetStaticFileCacheControl(response.File.Name);
                    if (cacheControl != null)
                        response.Context.Response.Headers["Cache-Control"] = cacheControl;
                }
            });
            app.UseSignalR(routes =>
            {
                routes.MapHub<ArrivalsScreenHub>("/api/hubs/arrivalsScreen", conf =>
                {
                    // Both buffer limits are raised to the largest possible value, so in practice
                    // no size limit applies to buffered hub traffic.
                    conf.ApplicationMaxBufferSize = long.MaxValue;
                    conf.TransportMaxBufferSize = long.MaxValue;
                });
            });
            app.UseMvc(routes =>
            {
                // "/api" goes to Mex.Get, and other paths follow the default template, for example
                // "/api/Orders/List" to the List action of the Orders controller.
                routes.MapRoute("mex", "api", new { controller = "Mex", action = "Get" });
                routes.MapRoute(
                    name: "default",
                    template: "api/{controller}/{action}");
            });

            // Each host registers its own callbacks, so each lifecycle message appears once per
            // host.
            appLifetime.ApplicationStarted.Register(() =>
            {
                app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host successfully started.");
            });

            appLifetime.ApplicationStopped.Register(() =>
            {
                app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host stoped.");
            });

            appLifetime.ApplicationStopping.Register(() =>
            {
                app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host stopping.");
            });

            lock (businessInitSync)
            {
                if (!businessInitialized)
                {
                    // CreateZipArchive и Launch окна + NotifiersService вносятся Subscribe в список +
                    // OrderCacheService.Initialize + ButtonService.InitButtons должны вызываться
                    // ровно один раз за процесс, даже при нескольких IWebHost (main + legacy).
                    app.ApplicationServices.GetRequiredService<ArrivalsScreenLauncher>().CreateZipArchive();
                    // The settings object comes from whichever host gets here first; it is the
                    // same object in both hosts unless the null fallback in ConfigureServices was
                    // used.
                    var appSettings = app.ApplicationServices.GetRequiredService<Settings.AppSettings>();
                    if (appSettings.ShowCustomerScreenWindow)
                    {
                        var serviceAddress = appSettings.ServiceAddress.Replace("*", "localhost");
                        app.ApplicationServices.GetRequiredService<ArrivalsScreenLauncher>().Launch(serviceAddress, appSettings);
                    }
                    else
                    {
                        PluginContext.Log.Info("ArrivalsScreenApp launch disabled.");
                    }
                    // The order cache is initialized before the screen gets its first "Startup"
                    // update and before the notifier subscriptions start.
                    app.ApplicationServices.GetRequiredService<OrderCacheService>().Initialize();
                    app.ApplicationServices.GetRequiredService<NotifiersService>().UpdateCustomerScreenOrder("Startup");
                    app.ApplicationServices.GetRequiredService<NotifiersService>().Subscribe();
                    app.ApplicationServices.GetRequiredService<ButtonService>().InitButtons();
                    // The data context lives only for this call. It creates data.json when it is
                    // missing, so the file exists before SettingsService.Init runs.
                    using (var dataContext = app.ApplicationServices.GetRequiredService<Storage.DataContextFactory>().GetDataContext())
                    {
                        dataContext.Initialize();
                    }
                    app.ApplicationServices.GetRequiredService<SettingsService>().Init();
                    businessInitialized = true;
                }
                else
                {
                    PluginContext.Log.Info("Business services initialization skipped: already initialized by another host instance.");
                }
            }

            lock (cloudRegistrationSync)
            {
                if (cloudContextRegistered)
                {
                    PluginContext.Log.Warn("CloudContext registration skipped: already registered in another host instance.");
                    // Returning here is enough, because cloud registration is the last step of
                    // Configure.
                    return;
                }

                var context = app.ApplicationServices.GetRequiredService<CloudContext>();
                // Drops an earlier registration only here, so a later host, which skips this
                // block, leaves the one made below in place.
                context.Dispose();
                // The factory is built on this host's ApplicationServices, so cloud services come
                // from the container of the first host to register.
                var factory = new CloudServiceFactory(app.ApplicationServices);
                try
                {
                    context.Register(factory);
                    cloudContextRegistered = true;
                    PluginContext.Log.Info("CloudContext registered.");
                }
                catch (ArgumentException ex)when (ex.Message != null && ex.Message.Contains("already been registered"))
                {
                    // The cloud context bundle is already registered in this process.
                    cloudContextRegistered = true;
                    PluginContext.Log.Warn($"CloudContext registration skipped: {ex.Message}");
                }
                catch (ArgumentException ex)
                {
                    // Any other ArgumentException is only logged and the flag stays false;
                    // exceptions of other types propagate out of Configure.
                    PluginContext.Log.Error($"CloudContext registration error: {ex.Message}");
                }
            }
        }
    }
}
