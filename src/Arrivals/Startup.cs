/*
 * ASP.NET Core startup shared by both plugin web hosts. ConfigureServices registers SignalR, MVC
 * controllers and the plugin's services, and binds AppSettings from the "AppSettings"
 * configuration section. Configure sets up static files, the arrivals-screen SignalR hub and the
 * API routes. It then does startup work: it prepares the launcher archive, optionally launches the
 * customer screen, subscribes notifiers and initialises the buttons, the data file and the
 * settings. A static flag and lock make sure that only the first host to run Configure registers
 * CloudContext.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Settings;
using Brarovo.Front.Api.Arrivals.Storage;
using System;
using System.IO;
using JsonExtensions = iikoTransport.Utils.JsonExtensions;

namespace Brarovo.Front.Api.Arrivals {
    public class Startup
    {
        /// <summary>
        /// Static, so it is shared by every Startup instance and therefore by both hosts in the
        /// process; it is set once a registration succeeds or is reported as already done.
        /// </summary>
        static bool cloudContextRegistered = false;
		static readonly object cloudRegistrationSync = new object();
		private readonly IConfiguration configuration;

		public Startup(IConfiguration configuration) => this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        public void ConfigureServices(IServiceCollection services) {
            services.AddSignalR();

            services.AddSingleton<PluginLogger>();
			services.AddSingleton<ArrivalsScreen>();
            services.AddSingleton<ArrivalsScreenLauncher>();
			services.AddSingleton<NotifiersService>();
            services.AddSingleton<ButtonService>();
                        
			// инициализация настроек терминала
            services.AddSingleton<TerminalSettings>();
			services.AddSingleton<SettingsService>();
            services.AddSingleton<DecimalToMoneyConverter>();

			services.AddSingleton<ArrivalsOrderFactory>();

            services.AddSingleton<ScreenSettingsStore>();
            services.AddSingleton<OrderAppearanceStore>();

            // A single factory is built up front with the plugin's data storage directory; the
            // data file it points at is created later in Configure.
            var dataContextFactory = new DataContextFactory(PluginContext.Integration.GetDataStorageDirectoryPath());
            services.AddSingleton(dataContextFactory);
            services.AddSingleton<IResourcesService>(provider => {
                var logger = provider.GetService<PluginLogger>();
                return new ResourcesService(PluginContext.Integration.GetDataStorageDirectoryPath(), logger);
            });

			// Binding creates AppSettings through its constructor and overwrites only the keys
			// present in the section, so any key that is missing keeps its constructor default,
			// such as a DefaultCallTimeout of 30 seconds.
			var settings = configuration.GetSection("AppSettings").Get<AppSettings>();
			services.AddSingleton(settings);
			services.AddHttpClient();
			services.AddTransient<ArrivalsImagesClient>();
            services.AddTransient<ScreenshotService>();
            services.AddSingleton<ArrivalsWebApi>();

            services.AddSingleton(typeof(CloudContext));
            services.AddSingleton<AppSettingsProvider>();
			services.AddMvcCore()
				.AddControllersAsServices()
				.AddJsonFormatters(JsonExtensions.Initialize);
		}

		public void Configure(IApplicationBuilder app, IApplicationLifetime appLifetime)
		{
			app.UseDefaultFiles();
			// Default files are applied before static files, so a request for a folder is
			// rewritten to its index.html and then served.
			app.UseStaticFiles(new StaticFileOptions
			{
				OnPrepareResponse = response =>
				{
					var fileName = Path.GetFileName(response.File.Name);
					// index.html, and any file whose name starts with "ngsw" in any letter case,
					// is sent with no-cache headers so browsers fetch it again each time; other
					// static files keep default caching.
					if (string.Equals(fileName, "index.html", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith("ngsw", StringComparison.OrdinalIgnoreCase))
					{
						response.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
					}
				}
			});
            app.UseSignalR(routes =>
            {
				routes.MapHub<ArrivalsScreenHub>(
				   "/api/hubs/arrivalsScreen", 
                   conf =>
                   {
                       // Both buffer limits are set to Int64.MaxValue, so hub messages are not
                       // limited by buffer size.
                       conf.ApplicationMaxBufferSize = Int64.MaxValue;
                       conf.TransportMaxBufferSize = Int64.MaxValue;
				   });
            });
            app.UseMvc(routes =>
			{
                // A bare "api" request goes to the Get action of the Mex controller; other API
                // calls follow api/{controller}/{action}.
                routes.MapRoute("mex", "api", new { controller = "Mex", action = "Get" });
                routes.MapRoute("default", "api/{controller}/{action}");
			});

            // Each lifetime callback resolves the logger only when it fires, from the host's root
            // service provider.
            appLifetime.ApplicationStarted.Register(() => {
                var logger = app.ApplicationServices.GetRequiredService<PluginLogger>();
                logger.Info("Web.api host successfully started.");
            });
			appLifetime.ApplicationStopped.Register(() => {
				var logger = app.ApplicationServices.GetRequiredService<PluginLogger>();
                logger.Info("Web.api host stoped.");
            });
            appLifetime.ApplicationStopping.Register(() => {
                var logger = app.ApplicationServices.GetRequiredService<PluginLogger>();
                logger.Info("Web.api host stopping.");
            });

            // This launcher is registered as a singleton, so it is the same instance used below to
            // launch the screen.
            var pluginClientSettingsService = app.ApplicationServices.GetRequiredService<ArrivalsScreenLauncher>();
            pluginClientSettingsService.CreateZipArchive();

			// arriveals client -> front.api
            var arrivalsSetting = app.ApplicationServices.GetRequiredService<AppSettings>();

            if (arrivalsSetting.ShowCustomerScreenWindow) {
                var serviceAddress = arrivalsSetting.ServiceAddress.Replace("*", "localhost");
                app.ApplicationServices.GetRequiredService<ArrivalsScreenLauncher>().Launch(serviceAddress, arrivalsSetting);
            } else {
                PluginContext.Log.Info("ArrivalsScreenApp launch disabled.");
            }

			//front.api -> arrivals client (signalr)
            app.ApplicationServices.GetRequiredService<NotifiersService>().Subscribe();
            app.ApplicationServices.GetRequiredService<ButtonService>().InitButtons();

            // A fresh data context is created, used to make sure the data file exists, and then
            // disposed; Initialize rethrows its errors, so a failure here stops Configure.
            using (var dataContext = app.ApplicationServices.GetRequiredService<DataContextFactory>().GetDataContext()) {
                dataContext.Initialize();
            }
            app.ApplicationServices.GetRequiredService<SettingsService>().Init();

            // The steps above run for every host; from here on only the first host to reach this
            // lock registers CloudContext, and later hosts log a warning and return.
            lock (cloudRegistrationSync)
            {
                if (cloudContextRegistered)
                {
                    PluginContext.Log.Warn("CloudContext registration skipped: already registered in another host instance.");
                    return;
                }

                // позволяет в случае перезапуска Web.Api путем вызова метода OnFrontInit, удалить старые секреты
                var cloudContextService = app.ApplicationServices.GetRequiredService<CloudContext>();
                cloudContextService.Dispose();
                var factory = new CloudServiceFactory(app.ApplicationServices);
                try
                {
                    // If Register throws an ArgumentException other than the already-registered
                    // case, the flag stays false and the next Configure call tries again; other
                    // exception types propagate out of Configure.
                    cloudContextService.Register(factory);
                    cloudContextRegistered = true;
                    PluginContext.Log.Info("CloudContext registered.");
                }
                catch (ArgumentException ex) when (ex.Message != null && ex.Message.Contains("already been registered"))
                {
                    cloudContextRegistered = true;
                    PluginContext.Log.Warn($"CloudContext registration skipped: {ex.Message}");
                }
                catch (ArgumentException ex)
                {
                    PluginContext.Log.Error($"CloudContext registration error: {ex.Message}");
                }
            }
        }
    }
}
