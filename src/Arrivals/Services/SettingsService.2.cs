/*
 * Keeps one shared TerminalSettings object current and pushes it to every connected screen over
 * SignalR. Init loads the last stored settings and sets Revision to -2. After that, a timer
 * started in the constructor, and callers of UpdateSettingsByRequest, fetch settings from the web,
 * cache their resources, store them and notify clients. Both update paths claim updateLock with
 * Monitor.TryEnter, so an overlapping update is dropped rather than queued, while
 * ReloadSettingsForSubscribe waits on the same lock. When fetching or caching fails, the stored
 * settings are reloaded and resent before the error is rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Settings;
using Brarovo.Front.Api.CloudApi.Client;
using iikoTransport.Utils;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Storage;
using Brarovo.Front.Api.Arrivals.Storage.Contracts.Entities;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class SettingsService
    {
        /// <summary>
        /// Busy and NotInitialized come only from UpdateSettingsByRequest, and Error comes from
        /// either that method or UpdateSettingsInternal. Applied, Skipped and RevisionMinusOne come
        /// only from UpdateSettingsInternal.
        /// </summary>
        public enum SettingsUpdateResult
        {
            Applied,
            Skipped,
            RevisionMinusOne,
            Error,
            Busy,
            NotInitialized,
        }

        /// <summary>
        /// Single instance changed in place by every load and update path; clients are sent this
        /// same object.
        /// </summary>
        private readonly TerminalSettings terminalSettings;
        private readonly IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext;
        private readonly DataContextFactory dataContextFactory;
        private readonly PluginLogger log;
        private readonly IResourcesService resourcesService;
        private readonly AppSettings appSettings;

        /// <summary>
        /// Guards Init only; the update paths use updateLock instead.
        /// </summary>
        private readonly object initSync = new object();
        private readonly CloudApiClient iikoTransportClient;

        /// <summary>
        /// Shared by both update paths and ReloadSettingsForSubscribe, so at most one of them
        /// writes the settings at a time.
        /// </summary>
        private volatile object updateLock = new object();
        /// <summary>
        /// Static, so the most recently constructed service sets it for all instances and for the
        /// static TryLogPerformance.
        /// </summary>
        private static bool logPerformance = false;

        /// <summary>
        /// Holds 0 until Init finishes, then 1. It is read and written through Volatile so the
        /// timer thread sees the change.
        /// </summary>
        private int initialized;

        private readonly IDisposable updateSettingsSubscription;

        public SettingsService(TerminalSettings terminalSettings,
            IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext,
            DataContextFactory dataContextFactory,
            PluginLogger log,
            IResourcesService resourcesService,
            AppSettings appSettings)
        {
            this.terminalSettings =
                terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
            this.customerScreenHubContext = customerScreenHubContext ??
                                            throw new ArgumentNullException(nameof(customerScreenHubContext));
            this.dataContextFactory = dataContextFactory ?? throw new ArgumentNullException(nameof(dataContextFactory));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.resourcesService = resourcesService ?? throw new ArgumentNullException(nameof(resourcesService));
            this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            logPerformance = appSettings.LogPerformance;

            // Подписываемся на регулярное обновление настроек
            var timer = Observable.Timer(appSettings.DefaultCallTimeout,
                appSettings.UpdateFrequencyInSeconds);
            
            // The first tick comes after DefaultCallTimeout, then one every
            // UpdateFrequencyInSeconds. UpdateSettingsByTimer catches its own exceptions, so a
            // failed update does not end the subscription.
            updateSettingsSubscription = timer.Subscribe(
                _ => { UpdateSettingsByTimer(); },
                err => { log.Error("There were an error during update settings: " + err.Message, err); });

            iikoTransportClient = new CloudApiClient();
        }

        public void UpdateSettingsByTimer()
        {
            // Ticks that arrive before Init completes do nothing, so no fetch runs before the
            // stored settings are loaded.
            if (Volatile.Read(ref initialized) == 0)
            {
                return;
            }

            try
            {
                // TryEnter does not wait: if a previous tick, a request or a subscriber reload
                // holds the lock, this tick is dropped.
                if (!Monitor.TryEnter(updateLock))
                {
                    log.Info("UpdateSettingsByTimer: last update is not completed. Skip this iteration.");
                    return;
                }

                TryLogPerformance(nameof(UpdateSettingsByTimer));
                log.Info("UpdateSettings started.");
                // Blocks the timer thread until the async update finishes, so the lock is held for
                // the whole update. Monitor must be exited on the thread that entered it, which an
                // await here could break.
                UpdateSettingsInternal().GetAwaiter().GetResult();
                log.Info("UpdateSettings completed.");
                TryLogPerformance(nameof(UpdateSettingsByTimer));
            }
            catch (Exception ex)
            {
                log.Error($"UpdateSettingsByTimer completed with error: {ex.Message}", ex);
            }
            finally
            {
                // Needed because the early return after a failed TryEnter reaches finally without
                // owning the lock; calling Exit without ownership would throw.
                if (Monitor.IsEntered(updateLock))
                {
                    Monitor.Exit(updateLock);
                }
            }
        }

        /// <summary>
        /// force defaults to true, so a request notifies clients even when the revision is
        /// unchanged; the timer path passes false.
        /// </summary>
        public SettingsUpdateResult UpdateSettingsByRequest(bool force = true)
        {
            if (Volatile.Read(ref initialized) == 0)
            {
                log.Error("UpdateSettingsByRequest: service is not initialized.");
                return SettingsUpdateResult.NotInitialized;
            }

            try
            {
                if (!Monitor.TryEnter(updateLock))
                {
                    log.Info("UpdateSettingsByRequest: last update is not completed. Skip this request.");
                    return SettingsUpdateResult.Busy;
                }

                // Any exception is logged and turned into SettingsUpdateResult.Error instead of
                // reaching the caller.
                return UpdateSettingsInternal(force).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                log.Error($"UpdateSettingsByRequest completed with error: {ex.Message}", ex);
                return SettingsUpdateResult.Error;
            }
            finally
            {
                if (Monitor.IsEntered(updateLock))
                {
                    Monitor.Exit(updateLock);
                }
            }
        }

        /// <summary>
        /// Does not take updateLock itself; the two wrappers do. Example with force false: current
        /// revision 5 and fetched 7 gives Applied. Fetched 5 gives Skipped. Fetched -1 keeps the
        /// current settings and gives RevisionMinusOne. After Init the revision is -2, so the first
        /// fetched revision of 0 or more always notifies clients.
        /// </summary>
        public async Task<SettingsUpdateResult> UpdateSettingsInternal(bool force = false)
        {
            // With DEBUG_PLUGIN set to true, settings come from a fixed local file. They are
            // pushed to clients without caching resources or saving them.
            if (Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
            {
                var debugSettings = ArrivalsDebugReader.ReadSettings(@"C:/test/data.txt");
                if (debugSettings == null)
                {
                    log.Error("UpdateSettings [Debug]: settings file not found or invalid. Skip update.");
                    return SettingsUpdateResult.Error;
                }

                terminalSettings.Data = debugSettings.Data;
                terminalSettings.Revision = debugSettings.Revision;
                log.Info($"UpdateSettings [Debug]: loaded from file. Revision: {debugSettings.Revision}.");
                await customerScreenHubContext.Clients.All.ArrivalsTerminalSettingsUpdated(terminalSettings, force);
                return SettingsUpdateResult.Applied;
            }

            try
            {
                // Берём текущую ревизию
                var lastSettingsRevision = terminalSettings.Revision;

                // Получаем настройки с iikoWeb
                var settingsFromIikoWeb = GetTerminalSettings();

                if (settingsFromIikoWeb == null)
                {
                    log.Error("UpdateSettings: terminal settings response is null. Skip update.");
                    return SettingsUpdateResult.Error;
                }

                // Сначала кэшируем ресурсы, потом сохраняем ревизию.
                await CacheResources(settingsFromIikoWeb);

                // Caching runs before this save, so if caching throws, the new revision is neither
                // stored nor applied, and the next run fetches the same settings again.
                if (settingsFromIikoWeb.Revision != -1)
                {
                    SaveTerminalSettings(settingsFromIikoWeb);
                    terminalSettings.Data = settingsFromIikoWeb.Data;
                    terminalSettings.Revision = settingsFromIikoWeb.Revision;
                    log.Info($"UpdateSettings: settings saved. Revision: {settingsFromIikoWeb.Revision}.");
                }
                else
                {
                    log.Info($"UpdateSettings: revision = -1. Keep current settings.");
                }

                if (settingsFromIikoWeb.Revision == -1)
                {
                    log.Info($"UpdateSettings: revision = -1. Skip clients notification.");
                    return SettingsUpdateResult.RevisionMinusOne;
                }

                // Clients are notified on a higher revision or when force is set; a lower or equal
                // revision without force is skipped.
                if (lastSettingsRevision < settingsFromIikoWeb.Revision || force)
                {
                    log.Info(
                        $"Got new revision from iikoWeb: {settingsFromIikoWeb.Revision}. Last revision is: {lastSettingsRevision}. Notify clients. Force: {force}");
                    await customerScreenHubContext.Clients.All.ArrivalsTerminalSettingsUpdated(terminalSettings, force);
                    return SettingsUpdateResult.Applied;
                }
                else
                {
                    log.Info(
                        $"Revision from iikoWeb and last given revision is the same: {lastSettingsRevision}. Skip clients notification.");
                    return SettingsUpdateResult.Skipped;
                }
            }
            catch (Exception)
            {
                // On any failure the stored settings are reloaded and, if they have data, resent
                // so screens keep working; the exception is then rethrown. This also replaces the
                // in-memory revision with the stored one.
                using (var ctx = dataContextFactory.GetDataContext())
                {
                    LoadLastTerminalSettings(ctx);
                }

                if (terminalSettings?.Data != null)
                {
                    await customerScreenHubContext.Clients.All.ArrivalsTerminalSettingsUpdated(terminalSettings, force);
                }

                throw;
            }
        }

        private void SaveTerminalSettings(TerminalSettings settingsFromIikoWeb)
        {
            using (var dataCtx = dataContextFactory.GetDataContext())
            {
                // Always saved with Id Guid.Empty, so every save uses the same key.
                var terminalSetting = new TerminalSetting
                {
                    Id = Guid.Empty,
                    Data = settingsFromIikoWeb.Data,
                    Revision = settingsFromIikoWeb.Revision,
                };
                dataCtx.SaveSettings(terminalSetting);
            }
        }

        private async Task CacheResources(TerminalSettings settingsFromIikoWeb)
        {
            log.Info("UpdateSettings: process resources.");
            try
            {
                // The second argument tells the resources service whether the response had no
                // Files list. Failures are logged and rethrown, so UpdateSettingsInternal falls
                // back to the stored settings.
                await resourcesService.CacheResources(settingsFromIikoWeb.GetFiles(), settingsFromIikoWeb.Files == null);
                log.Info("UpdateSettings: process resources completed.");
            }
            catch (Exception ex)
            {
                log.Error($"UpdateSettings: process resources completed with error: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the terminal id and name, preferring app settings over the host terminal, with the
        /// current revision. The untyped response is serialized back to JSON and parsed as
        /// TerminalSettings.
        /// </summary>
        private TerminalSettings GetTerminalSettings()
        {
            TryLogPerformance(nameof(GetTerminalSettings));
            log.Info("UpdateSettings: request terminal settings.");

            // Первый обращаемся за HostTerminal к кассе
            var terminal = PluginContext.Operations.GetHostTerminal();

            // И передаем в запросе Id и name терминала + последнюю ревизию.
            var settings = new
            {
                terminalId = this.appSettings.TerminalId ?? terminal.Id,
                name = this.appSettings.TerminalName ?? terminal.Name,
                lastResourceRevision = terminalSettings.Revision,
            };

            // Получаем ответ от off-prem transport
            var jsonResponse = iikoTransportClient.CallWeb<object, object>(
                "api/arrivals/theme-ouc", settings, null, null);


            // The JSON text is written to the plugin log only when performance logging is on.
            var jsonResponseText = JsonConvert.SerializeObject(jsonResponse);
            if (logPerformance)
                PluginContext.Log.Info(jsonResponseText);

            // Из JSON-строки создаём конечный объект со всеми настройками
            var settingsFromIikoWeb = jsonResponseText.FromJson<TerminalSettings>();
            
            log.Info($"UpdateSettings: got terminal settings.");
            return settingsFromIikoWeb;
        }

        /// <summary>
        /// Runs once; later calls return early. Revision is set to -2 after loading the stored
        /// settings, so the next request sends -2 as the last revision, and the first fetched
        /// revision of 0 or more counts as new.
        /// </summary>
        public void Init()
        {
            try
            {
                log.Info("SettingsService init started.");

                // Concurrent Init calls run one at a time; a later call sees initialized set to 1
                // and returns.
                lock (initSync)
                {
                    if (Volatile.Read(ref initialized) == 1)
                    {
                        log.Info("SettingsService is already initialized. Skip.");
                        return;
                    }

                    using (var dataCtx = dataContextFactory.GetDataContext())
                    {
                        LoadLastTerminalSettings(dataCtx);
                        // Set even when nothing was stored.
                        terminalSettings.Revision = -2;
                    }

                    // Set last, so the timer and request paths start only after the settings are
                    // loaded.
                    Volatile.Write(ref initialized, 1);
                }

                log.Info("SettingsService init completed.");
                TryLogPerformance(nameof(Init));
            }
            catch (Exception ex)
            {
                log.Info("SettingsService init error: " + ex.Message + ".");
                throw;
            }
        }

        public void ReloadSettingsForSubscribe()
        {
            // Waits for a running update, so the two never write the shared settings at once.
            lock (updateLock)
            {
                // While this holds the lock, timer ticks are skipped and requests return Busy.
                // Errors below are logged and swallowed, so the settings stay as they were.
                try
                {
                    // This branch also sets HideExternalNumbers and the terminal group id, as
                    // LoadLastTerminalSettings does; the debug branch of UpdateSettingsInternal
                    // does not.
                    if (Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
                    {
                        var settings = ArrivalsDebugReader.ReadSettings(@"C:/test/data.txt");
                        if (settings != null)
                        {
                            terminalSettings.Data = settings.Data;
                            terminalSettings.Revision = settings.Revision;
                            terminalSettings.HideExternalNumbers = appSettings.HideExternalNumbers;
                            terminalSettings.CurrentTerminalGroupId = GetCurrentTerminalGroupId();
                            log.Info($"Subscribe [Debug]: loaded settings from C:/test/data.txt. Revision: {settings.Revision}.");
                            return;
                        }

                        // A missing or invalid file falls through to the stored settings.
                        log.Error("Subscribe [Debug]: settings file not found or invalid. Fallback to stored settings.");
                    }

                    using (var dataCtx = dataContextFactory.GetDataContext())
                    {
                        LoadLastTerminalSettings(dataCtx);
                        log.Info($"Subscribe: loaded cached settings from data.json. Revision: {terminalSettings.Revision}.");
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"ReloadSettingsForSubscribe error: {ex.Message}.", ex);
                }
            }
        }

        /// <summary>
        /// Copies the stored data and revision into the shared settings and refreshes
        /// HideExternalNumbers and the terminal group id. With nothing stored, the shared settings
        /// stay untouched.
        /// </summary>
        private void LoadLastTerminalSettings(IDataContext ctx)
        {
            log.Info("LoadLastTerminalSettings.");

            var terminalSettingsFromDb = ctx.GetSettings();

            if (terminalSettingsFromDb == null)
            {
                log.Info("There are no saved settings for terminal.");
                return;
            }

            terminalSettings.Data = terminalSettingsFromDb.Data;
            terminalSettings.Revision = terminalSettingsFromDb.Revision;
            terminalSettings.HideExternalNumbers = appSettings.HideExternalNumbers;
            terminalSettings.CurrentTerminalGroupId = GetCurrentTerminalGroupId();

            log.Info("LoadLastTerminalSettings completed.");
        }

        /// <summary>
        /// Any failure of the host query becomes null, so loading settings never fails because of
        /// it.
        /// </summary>
        private static Guid? GetCurrentTerminalGroupId()
        {
            try
            {
                return PluginContext.Operations.GetHostTerminalsGroup()?.Id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the FileVersion of the executing assembly's file.
        /// </summary>
        public static string GetVersion()
        {
            return FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Does nothing unless performance logging is on. Otherwise it logs CPU load, the working
        /// set of the first arrivalsScreen process, and total and free RAM. Any error is logged as
        /// a warning instead of thrown.
        /// </summary>
        public static void TryLogPerformance(string method = null)
        {
            if (!logPerformance)
                return;

            try
            {
                // The process name is given without the .exe extension; only the first match is
                // measured.
                var processes = Process.GetProcessesByName("arrivalsScreen");
                
                if (processes.Length == 0)
                {
                    PluginContext.Log.Warn($"arrivalsScreen.exe is not running");
                    return;
                }
                
                var currentProcess = processes[0];
                ulong mem = MemoryStatus.CreateInstance().TotalPhys;

                using PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");

                using PerformanceCounter cpuCounter =
                    new PerformanceCounter("Processor", "% Processor Time", "_Total");

                // A new percentage counter reports 0 on its first NextValue, so the value is read
                // once before the reading that goes into the summary line.
                PluginContext.Log.Info($"{method} LogPerf:cpu NextValue: {cpuCounter.NextValue()}");
                // Total memory is converted from bytes to MB by dividing by 1024 twice, so
                // 8589934592 bytes becomes 8192.
                PluginContext.Log.Info($"{method} LogPerf:CPU {cpuCounter.NextValue()} / ArrivalsScreenProcess:{currentProcess.WorkingSet64} / totalRAM:{mem / 1024 / 1024}Mb / freeRAM:{ramCounter.NextValue()}Mb");
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn($"{method} Error: {e}");
            }
        }
    }
}
