/*
 * Front plugin entry point that starts two Kestrel web hosts, a main one and a legacy one, both
 * using the same Startup but bound to different configured addresses. The constructor hooks
 * assembly resolution and unhandled-exception reporting on the current AppDomain. It then builds
 * and starts each host in its own try block, so if one fails the other can still run and the
 * failed host's field stays null. Both hosts read appsettings.json from the plugin configs
 * directory, or from a folder under the assembly location when that directory is missing. Dispose
 * removes the AppDomain hooks and disposes whichever hosts exist.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Arrivals.Properties;
using Brarovo.Front.Api.Attributes;
using System;
using System.IO;
using Brarovo.Front.Api.Arrivals.Settings;

namespace Brarovo.Front.Api.Arrivals {

    [PluginLicenseModuleId(21083618)]
    public class ArrivalsPlugin : IFrontPlugin {
        private readonly IWebHost webHost;
        private readonly IWebHost legacyWebHost;

        public ArrivalsPlugin() {
			// Hooked before any host is built so that dependencies loaded while building or
			// starting the hosts can be found through ResolveAssembly.
			AppDomain.CurrentDomain.AssemblyResolve += this.ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            var appSettingsDirectory = PluginContext.Integration.GetConfigsDirectoryPath();

            // Runs before either host is built; both builders load appsettings.json with optional:
            // false, so building fails if the file is absent from the chosen directory.
            AppSettingsProvider.CreateIfNotExists(appSettingsDirectory);
            try {
                this.webHost = CreateWebHost(appSettingsDirectory);
                webHost.Start();
            }
            catch (Exception ex) {
                // The error is only logged; webHost stays null and Dispose skips it.
                PluginContext.Log.Error($"Unnable to start WebHost {ex}");
            }

            try
            {
                this.legacyWebHost = CreateLegacyWebHost(appSettingsDirectory);
                legacyWebHost.Start();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Unnable to start legacy WebHost {ex}");
            }
        }

        /// <summary>
        /// Builds the main host but does not start it; the caller starts it.
        /// </summary>
        public static IWebHost CreateWebHost(string appSettingsDirectory) {
            var assemblyLocalPath = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
            assemblyLocalPath = Path.GetDirectoryName(assemblyLocalPath);

            // If the configs directory is missing, the JSON file is read from the directory of the
            // entry assembly, or of the executing assembly when there is no entry assembly.
            if (!Directory.Exists(appSettingsDirectory)) {
                appSettingsDirectory = assemblyLocalPath;
            }

            // Environment variables are added after the JSON file, so a matching variable
            // overrides the file value; reloadOnChange re-reads the file when it changes.
            var config = new ConfigurationBuilder()
                .SetBasePath(appSettingsDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();

            // Read from AppSettings:ServiceAddress and passed unchanged to UseUrls as the address
            // Kestrel listens on.
            var hostaddress = config.GetValue<string>("AppSettings:ServiceAddress");
            var webHost = new WebHostBuilder()
                .UseContentRoot(assemblyLocalPath)
                .UseConfiguration(config)
                .UseKestrel()
                .UseUrls(hostaddress)
                .UseStartup<Startup>()
                .Build();
            return webHost;
        }

        /// <summary>
        /// Same steps as CreateWebHost, except that the content root and the fallback config
        /// directory are the wwwroot\legacy folder beside the assembly, and the address comes from
        /// AppSettings:LegacyServiceAddress.
        /// </summary>
        public static IWebHost CreateLegacyWebHost(string appSettingsDirectory) {
            var assemblyLocalPath = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
            assemblyLocalPath = Path.GetDirectoryName(assemblyLocalPath) + "\\wwwroot\\legacy";

            if (!Directory.Exists(appSettingsDirectory)) {
                appSettingsDirectory = assemblyLocalPath;
            }

            var config = new ConfigurationBuilder()
                .SetBasePath(appSettingsDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();

            var hostaddress = config.GetValue<string>("AppSettings:LegacyServiceAddress");
            var webHost = new WebHostBuilder()
                .UseContentRoot(assemblyLocalPath)
                .UseConfiguration(config)
                .UseKestrel()
                .UseUrls(hostaddress)
                .UseStartup<Startup>()
                .Build();
            return webHost;
        }

        /// <summary>
        /// Detaches both AppDomain handlers added in the constructor, then disposes the hosts; the
        /// null-conditional calls cover a host that failed to build.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= this.ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            this.webHost?.Dispose();
            this.legacyWebHost?.Dispose();
        }

        /// <summary>
        /// Shows the plugin's resource error title and message through the front operations API
        /// whenever an exception goes unhandled anywhere in the AppDomain.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eargs) =>
            PluginContext.Operations.AddErrorMessage(
                Resources.PluginErrorMessage,
                Resources.PluginErrorTitle);

        /// <summary>
        /// Resolves a failed assembly load by simple name from the directory of the entry or
        /// executing assembly; returning null leaves the load unresolved.
        /// </summary>
        System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new System.Reflection.AssemblyName(args.Name).Name;
                var path = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
                var assemblyLocalPath = Path.GetDirectoryName(path);

                if (assemblyLocalPath == null)
                    return null;

                // Only System.Reactive is looked up in the lib subfolder; every other name is
                // expected directly beside the assembly.
                var assemblyPath = assemblyName == "System.Reactive" ? assemblyLocalPath + "/lib/System.Reactive.dll" : assemblyLocalPath + '/' + assemblyName + ".dll";
                if (!File.Exists(assemblyPath))
                    return null;

                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and treated as unresolved rather than thrown
                // out of the event handler.
                PluginContext.Log.Warn($"ResolveAssembly error: {ex}");
                return null;
            }
        }

    }
}
