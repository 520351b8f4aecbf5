/*
 * Keeps one shared TerminalSettings object in step with settings fetched from a cloud endpoint.
 * Each accepted revision is saved through the data context and broadcast to connected
 * arrivals-screen clients. A reactive timer started in the constructor calls UpdateSettingsByTimer
 * repeatedly, and UpdateSettingsByRequest runs the same path on demand. Both paths return early
 * until Init has loaded the stored settings, and both use a non-blocking try-enter on updateLock,
 * so only one update runs at a time. After a failed update, UpdateSettingsInternal reloads the
 * last stored settings. Each pass also shows or hides a license notification according to the
 * license state inside the settings data.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using iikoTransport.Utils;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;
using Brarovo.Front.Api.Arrivals.Log;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Properties;
using Brarovo.Front.Api.Arrivals.Services.Interfaces;
using Brarovo.Front.Api.Arrivals.Settings;
using Brarovo.Front.Api.Arrivals.Storage;
using Brarovo.Front.Api.Arrivals.Storage.Contracts.Entities;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Arrivals.Services
{
	public class SettingsService
	{
		/// <summary>
		/// Fired after a settings revision is applied and the new settings have been pushed to clients.
		/// Not raised for skipped revisions or errors.
		/// </summary>
		public event Action<long> SettingsApplied;

		/// <summary>
		/// Shared mutable instance: updates, loads and the debug paths overwrite its Data and
		/// Revision in place, and every broadcast sends this same object to clients.
		/// </summary>
		private readonly TerminalSettings terminalSettings;
		private readonly IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext;
		private readonly DataContextFactory dataContextFactory;
		private readonly PluginLogger log;
		private readonly IResourcesService resourcesService;
		private readonly AppSettings appSettings;
		private readonly CloudApiClient iikoTransportClient;

		/// <summary>
		/// A null result from this delegate means "not modified" to UpdateSettingsInternal. The
		/// constructor sets it to GetTerminalSettings, and the internal setter lets it be replaced.
		/// </summary>
		internal Func<TerminalSettings> RequestTerminalSettings { get; set; }

		/// <summary>
		/// Static, yet assigned from each new instance's AppSettings, so the most recently
		/// constructed service decides whether the static TryLogPerformance logs.
		/// </summary>
		private static bool logPerformance;

		private readonly object initSync = new object();
		/// <summary>
		/// Monitor for settings writes: the timer and request paths only try-enter it and skip when
		/// it is held, while ReloadSettingsForSubscribe blocks on it.
		/// </summary>
		private volatile object updateLock = new object();
		/// <summary>
		/// Set to 0 until Init finishes loading, then 1. It is read and written only through
		/// Thread.VolatileRead and Thread.VolatileWrite.
		/// </summary>
		private int initialized;
		private System.Threading.Timer orderBoardLicenseNotificationTimer;
		private readonly object orderBoardLicenseNotificationSync = new object();
		/// <summary>
		/// Guarded by orderBoardLicenseNotificationSync. It records whether the show call was last
		/// broadcast, so show and hide are sent only when the state changes.
		/// </summary>
		private bool orderBoardLicenseNotificationShown;
		private readonly IDisposable updateSettingsSubscription;

		public SettingsService(
			TerminalSettings terminalSettings,
			IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> customerScreenHubContext,
			DataContextFactory dataContextFactory,
			PluginLogger log,
			IResourcesService resourcesService,
			AppSettings appSettings)
		{
			this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
			this.customerScreenHubContext = customerScreenHubContext ?? throw new ArgumentNullException(nameof(customerScreenHubContext));
			this.dataContextFactory = dataContextFactory ?? throw new ArgumentNullException(nameof(dataContextFactory));
			this.log = log ?? throw new ArgumentNullException(nameof(log));
			this.resourcesService = resourcesService ?? throw new ArgumentNullException(nameof(resourcesService));
			this.appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));

			logPerformance = appSettings.LogPerformance;
			// The first tick comes after DefaultCallTimeout, then ticks repeat at
			// UpdateFrequencyInSeconds. Ticks before Init completes are ignored inside
			// UpdateSettingsByTimer, and the error handler here only logs.
			updateSettingsSubscription =
				Observable.Timer(appSettings.DefaultCallTimeout, appSettings.UpdateFrequencyInSeconds)
						  .Subscribe(_ => UpdateSettingsByTimer(),
						             (Exception err) => log.Error("There were an error during update settings: " + err.Message, err));
			this.iikoTransportClient = new CloudApiClient();
			// Assigned after iikoTransportClient is created, because GetTerminalSettings calls
			// through that client.
			this.RequestTerminalSettings = GetTerminalSettings;
		}

		public void UpdateSettingsByTimer()
		{
			if (Thread.VolatileRead(ref this.initialized) == 0)
				return;

			try
			{
				if (Monitor.TryEnter(updateLock))
				{
					TryLogPerformance("UpdateSettingsByTimer");
					// The blocking wait keeps the whole update on this thread. The finally block
					// depends on that, because a monitor can only be exited by the thread that
					// entered it.
					UpdateSettingsInternal().GetAwaiter().GetResult();
					TryLogPerformance("UpdateSettingsByTimer");
				}
				else
				{
					log.Info("UpdateSettingsByTimer: last update is not completed. Skip this iteration.");
				}
			}
			catch (Exception ex)
			{
				log.Error("UpdateSettingsByTimer completed with error: " + ex.Message, ex);
			}
			finally
			{
				// IsEntered is true only when this thread won TryEnter, so the skip branch
				// releases nothing.
				if (Monitor.IsEntered(updateLock))
				{
					Monitor.Exit(updateLock);
				}
			}
		}

		/// <summary>
		/// Same locking as the timer path, but it reports an outcome instead of staying silent.
		/// With the default force = true, clients are notified even when the revision has not
		/// changed.
		/// </summary>
		public SettingsUpdateResult UpdateSettingsByRequest(bool force = true)
		{
			if (Thread.VolatileRead(ref this.initialized) == 0)
			{
				this.log.Error("UpdateSettingsByRequest: service is not initialized.");
				return SettingsUpdateResult.NotInitialized;
			}

			try
			{
				if (Monitor.TryEnter(updateLock))
				{
					return UpdateSettingsInternal(force).GetAwaiter().GetResult();
				}

				this.log.Info("UpdateSettingsByRequest: last update is not completed. Skip this request.");
				return SettingsUpdateResult.Busy;
			}
			catch (Exception ex)
			{
				this.log.Error("UpdateSettingsByRequest completed with error: " + ex.Message, ex);
				return SettingsUpdateResult.Error;
			}
			finally
			{
				if (Monitor.IsEntered(this.updateLock))
				{
					Monitor.Exit(this.updateLock);
				}
			}
		}

		/// <summary>
		/// Takes no lock itself; the two callers above hold updateLock. Example: stored revision 5.
		/// A fetch returning 5 with force false is saved and returns Skipped. A fetch returning 7
		/// is saved, broadcast, raises SettingsApplied(7) and returns Applied. A fetch returning -1
		/// leaves settings untouched and returns RevisionMinusOne. Note that the save happens
		/// before the comparison, so even a Skipped revision is written.
		/// </summary>
		public async Task<SettingsUpdateResult> UpdateSettingsInternal(bool force = false)
		{
			// When DEBUG_PLUGIN equals "true", settings come from a local file and are applied
			// unconditionally. Resource caching, saving and the revision comparison are bypassed.
			if (Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
			{
				TerminalSettings debugSettings = ArrivalsDebugReader.ReadSettings(@"C:/test/data.txt");

				if (debugSettings == null)
				{
					log.Error("UpdateSettings [Debug]: settings file not found or invalid. Skip update.");
					return SettingsUpdateResult.Error;
				}

				terminalSettings.Data = debugSettings.Data;
				terminalSettings.Revision = debugSettings.Revision;
				log.Info($"UpdateSettings [Debug]: loaded from file. Revision: {debugSettings.Revision}.");

				HandleOrderBoardLicenseNotification(debugSettings.Data);
				await CustomerScreenHubRegistry.BroadcastAsync(client => client.ArrivalsTerminalSettingsUpdated(terminalSettings, force));
				RaiseSettingsApplied(debugSettings.Revision);
				return SettingsUpdateResult.Applied;
			}

			try
			{
				// Captured before the fetch. Init sets it to -2, so the first cloud revision after
				// startup (for example 3) compares as newer and clients are notified.
				long lastSettingsRevision = terminalSettings.Revision;
				TerminalSettings settings = RequestTerminalSettings();
				if (settings == null)
				{
					this.log.Info(
						$"UpdateSettings: not modified, revision {lastSettingsRevision}. Keep current settings.");
					return SettingsUpdateResult.NotModified;
				}

				// A caching failure is rethrown into the catch below, so a revision is never saved
				// or applied without its resources.
				await CacheResources(settings);
				// Evaluated before the revision check, so data arriving with revision -1 still
				// shows or hides the license notification.
				HandleOrderBoardLicenseNotification(settings.Data);

				if (settings.Revision != -1)
				{
					// The save comes before the in-memory update; if it throws, memory is left
					// alone and the catch reloads the stored record.
					SaveTerminalSettings(settings);

					terminalSettings.Data = settings.Data;
					terminalSettings.Revision = settings.Revision;
					this.log.Info($"UpdateSettings: settings saved. Revision: {settings.Revision}.");
				}
				else
				{
					this.log.Info("UpdateSettings: revision = -1. Keep current settings, skip clients notification.");
					return SettingsUpdateResult.RevisionMinusOne;
				}


				// force also re-broadcasts an equal or lower revision, which has already replaced
				// the in-memory settings above.
				if (lastSettingsRevision < settings.Revision || force)
				{
					this.log.Info(
						$"Got new revision from cloud: {settings.Revision}. Last revision is: {lastSettingsRevision}. Notify clients. Force: {force}");

					await CustomerScreenHubRegistry.BroadcastAsync(client => client.ArrivalsTerminalSettingsUpdated(terminalSettings, force));
					RaiseSettingsApplied(settings.Revision);
					return SettingsUpdateResult.Applied;
				}

				this.log.Info(
						$"Revision from cloud and last given revision is the same: {lastSettingsRevision}. Skip clients notification.");
				return SettingsUpdateResult.Skipped;
			}
			catch (Exception)
			{
				// On any failure the last stored settings are reloaded into the shared object and
				// the license state is re-evaluated. Clients get the reloaded settings if Data is
				// present. The exception is then rethrown, so the callers log it and the request
				// path returns Error. This reload also replaces the -2 set by Init with the stored
				// revision whenever a record exists.
				using (var context = dataContextFactory.GetDataContext())
				{
					LoadLastTerminalSettings(context);
				}
				HandleOrderBoardLicenseNotification(terminalSettings?.Data);

				if (terminalSettings?.Data != null)
				{
					await CustomerScreenHubRegistry.BroadcastAsync(client => client.ArrivalsTerminalSettingsUpdated(terminalSettings, force));
				}
				throw;
			}
		}

		/// <summary>
		/// Handler exceptions are logged and swallowed, so a failing subscriber cannot turn an
		/// applied update into an Error result.
		/// </summary>
		private void RaiseSettingsApplied(long revision)
		{
			try
			{
				SettingsApplied?.Invoke(revision);
			}
			catch (Exception ex)
			{
				log.Error($"SettingsApplied handler error (revision={revision}): {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Persists only Data and Revision. Terminal id, name and the flags are not stored;
		/// LoadLastTerminalSettings rebuilds them from AppSettings and the host.
		/// </summary>
		private void SaveTerminalSettings(TerminalSettings settingsFromIikoWeb)
		{
			using (IDataContext context = dataContextFactory.GetDataContext())
			{
				TerminalSetting newTerminalSettings = new TerminalSetting
								  {
									  Id = Guid.Empty,
									  Data = settingsFromIikoWeb.Data,
									  Revision = settingsFromIikoWeb.Revision
								  };

				context.SaveSettings(newTerminalSettings);
			}
		}

		/// <summary>
		/// The flag passed second is true when the settings carry no Files list. Errors are logged
		/// and rethrown so the whole update aborts.
		/// </summary>
		private async Task CacheResources(TerminalSettings settingsFromIikoWeb)
		{
			this.log.Info("UpdateSettings: process resources.");

			try
			{
				await resourcesService.CacheResources(
					settingsFromIikoWeb.GetFiles(),
					settingsFromIikoWeb.Files == null);
				this.log.Info("UpdateSettings: process resources completed.");
			}
			catch (Exception ex)
			{
				log.Error("UpdateSettings: process resources completed with error: " + ex.Message, ex);
				throw;
			}
		}

		/// <summary>
		/// AppSettings values override the host terminal's id and name, and these are sent with the
		/// current revision. The untyped response is serialized back to a JSON string and then
		/// deserialized as TerminalSettings. Terminal id and name are written to the shared object
		/// here, while Data and Revision are left for the caller.
		/// </summary>
		private TerminalSettings GetTerminalSettings()
		{
			TryLogPerformance("GetTerminalSettings");
			ITerminal hostTerminal = PluginContext.Operations.GetHostTerminal();
			Guid terminalId = appSettings.TerminalId ?? hostTerminal.Id;
			string terminalName = appSettings.TerminalName ?? hostTerminal.Name;

			var arg = new { terminalId, terminalName, revision = terminalSettings.Revision };

			var jsonResult =
				JsonConvert.SerializeObject(
					iikoTransportClient.CallWeb<object, object>("api/arrivals/theme-ouc", arg));

			// The raw response is logged only while performance logging is on.
			if (logPerformance)
				PluginContext.Log.Info(jsonResult);

			var settings = jsonResult.FromJson<TerminalSettings>();

			this.terminalSettings.TerminalId = terminalId;
			this.terminalSettings.TerminalName = terminalName;
			return settings;
		}

		/// <summary>
		/// Serialized by initSync, so repeated calls return early. The initialized flag is set
		/// last, so timer and request updates cannot start before the stored settings are loaded.
		/// Errors are logged and rethrown with the flag still 0, which lets Init be called again.
		/// </summary>
		public void Init()
		{
			try
			{
				this.log.Info("SettingsService init started.");

				lock (this.initSync)
				{
					if (Thread.VolatileRead(ref this.initialized) == 1)
					{
						this.log.Info("SettingsService is already initialized. Skip.");
						return;
					}

					using (var context = this.dataContextFactory.GetDataContext())
					{
						LoadLastTerminalSettings(context);
						// Forces the next update to treat any cloud revision as newer. The value
						// -2 is also what GetTerminalSettings sends as the current revision.
						this.terminalSettings.Revision = -2;
					}

					Thread.VolatileWrite(ref this.initialized, 1);
				}

				this.log.Info("SettingsService init completed.");
				TryLogPerformance("Init");
			}
			catch (Exception exception)
			{
				this.log.Info($"SettingsService init error: {exception.Message}.");
				throw;
			}
		}

		public void ReloadSettingsForSubscribe()
		{
			// Waits for a running update, so the two never write the shared settings at once.
			lock (updateLock)
			{
				// Does not check the initialized flag and never broadcasts. Any error is logged
				// and swallowed. In debug mode it sets the same fields as LoadLastTerminalSettings
				// except terminal id and name; if the debug file is missing, it falls back to the
				// stored record.
				try
				{
					if (Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true")
					{
						TerminalSettings debugSettings = ArrivalsDebugReader.ReadSettings(@"C:/test/data.txt");

						if (debugSettings != null)
						{
							terminalSettings.Data = debugSettings.Data;
							terminalSettings.Revision = debugSettings.Revision;
							terminalSettings.HideExternalNumbers = appSettings.HideExternalNumbers;
							terminalSettings.LogDebug = appSettings.LogDebug;
							terminalSettings.CurrentTerminalGroupId = GetCurrentTerminalGroupId();
							log.Info($"Subscribe [Debug]: loaded settings from C:/test/data.txt. Revision: {debugSettings.Revision}.");
							return;
						}

						log.Error("Subscribe [Debug]: settings file not found or invalid. Fallback to terminalSettings settings.");
					}

					using (var context = this.dataContextFactory.GetDataContext())
					{
						LoadLastTerminalSettings(context);
						this.log.Info($"Subscribe: loaded cached settings from data.json. Revision: {terminalSettings.Revision}.");
					}
				}
				catch (Exception ex)
				{
					log.Error("ReloadSettingsForSubscribe error: " + ex.Message + ".", ex);
				}
			}
		}

		/// <summary>
		/// Terminal info is applied even when no record is stored. In that case Data, Revision and
		/// the flags keep their current values.
		/// </summary>
		private void LoadLastTerminalSettings(IDataContext ctx)
		{
			this.log.Info("LoadLastTerminalSettings.");

			ApplyTerminalInfo();
			TerminalSetting lastSettings = ctx.GetSettings();
			if (lastSettings == null)
			{
				this.log.Info("There are no saved settings for terminal.");
				return;
			}

			terminalSettings.Data = lastSettings.Data;
			terminalSettings.Revision = lastSettings.Revision;
			terminalSettings.HideExternalNumbers = appSettings.HideExternalNumbers;
			terminalSettings.LogDebug = appSettings.LogDebug;
			terminalSettings.CurrentTerminalGroupId = GetCurrentTerminalGroupId();
			this.log.Info("LoadLastTerminalSettings completed.");
		}

		/// <summary>
		/// Returns null when the host has no terminal group or the lookup throws.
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
		/// Any failure only logs a warning, and the terminal id and name keep their previous
		/// values.
		/// </summary>
		private void ApplyTerminalInfo()
		{
			try
			{
				ITerminal hostTerminal = PluginContext.Operations.GetHostTerminal();
				terminalSettings.TerminalId = appSettings.TerminalId ?? hostTerminal?.Id;
				terminalSettings.TerminalName = appSettings.TerminalName ?? hostTerminal?.Name;
				log.Info($"Terminal info: terminalId: {terminalSettings.TerminalId?.ToString() ?? "null"}, terminalName: {terminalSettings.TerminalName ?? "null"}.");
			}
			catch (Exception ex)
			{
				PluginContext.Log.Warn("Unable to resolve terminal info: " + ex.Message);
			}
		}

		/// <summary>
		/// Anything other than an active license shows the notification: null data, non-object
		/// data, or a missing state.
		/// </summary>
		private void HandleOrderBoardLicenseNotification(object data)
		{
			if (!HasActiveOrderBoardLicenseState(data))
			{
				ShowOrderBoardLicenseNotification();
				return;
			}

			HideOrderBoardLicenseNotification("license_active");
		}

		/// <summary>
		/// Example: data {"license":{"state":"Active"}} gives true, because the comparison ignores
		/// case. A state of "expired", or no license key, gives false.
		/// </summary>
		public static bool HasActiveOrderBoardLicenseState(object data)
		{
			JObject jsonData = TryAsJObject(data);
			if (jsonData == null)
				return false;

			JToken stateToken = jsonData["license"]?["state"];
			return string.Equals(
				stateToken?.ToString(),
				"active",
				StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Ignores orderBoardLicenseNotificationShown, so a client connecting after the broadcast
		/// still receives the notification while the license is inactive.
		/// </summary>
		public void SendOrderBoardLicenseNotificationToCaller(IArrivalsScreenHubClient caller)
		{
			if (caller == null)
				return;

			if (HasActiveOrderBoardLicenseState(terminalSettings.Data))
				return;

			log.Info("Order board license notification: send to newly connected client.");
			FireAndForgetHubCall(
				caller.ShowOrderBoardLicenseNotification(
					Resources.OrderBoardLicenseMissingNotification),
				"ShowOrderBoardLicenseNotification_caller");
		}

		/// <summary>
		/// A JObject is returned as is, and any other JToken (an array or a value) yields null.
		/// Other objects go through JObject.FromObject, and a conversion failure, such as a plain
		/// string, yields null.
		/// </summary>
		private static JObject TryAsJObject(object data)
		{
			if (data == null)
				return null;

			if (data is JObject jObject)
				return jObject;

			if (data is JToken jToken)
				return jToken as JObject;

			try
			{
				return JObject.FromObject(data);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The flag flips under the lock and the broadcast happens outside it. Calls made while the
		/// notification is already shown send nothing.
		/// </summary>
		private void ShowOrderBoardLicenseNotification()
		{
			bool shouldBroadcast = false;

			lock (orderBoardLicenseNotificationSync)
			{
				orderBoardLicenseNotificationTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

				if (!orderBoardLicenseNotificationShown)
				{
					orderBoardLicenseNotificationShown = true;
					shouldBroadcast = true;
				}
			}

			if (!shouldBroadcast)
				return;

			log.Info("Order board license notification: show.");

			CustomerScreenHubRegistry.Broadcast(clients =>
				FireAndForgetHubCall(
					clients.ShowOrderBoardLicenseNotification(
						Resources.OrderBoardLicenseMissingNotification),
					"ShowOrderBoardLicenseNotification"));
		}

		/// <summary>
		/// Only a transition from shown to hidden broadcasts. Example: show, show, hide sends one
		/// show and one hide.
		/// </summary>
		private void HideOrderBoardLicenseNotification(string reason)
		{
			bool shouldBroadcast = false;

			lock (orderBoardLicenseNotificationSync)
			{
				orderBoardLicenseNotificationTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

				if (!orderBoardLicenseNotificationShown)
					return;

				orderBoardLicenseNotificationShown = false;
				shouldBroadcast = true;
			}

			if (!shouldBroadcast)
				return;

			log.Info("Order board license notification: hide. reason=" + reason);

			CustomerScreenHubRegistry.Broadcast(clients =>
				FireAndForgetHubCall(
					clients.HideOrderBoardLicenseNotification(),
					"HideOrderBoardLicenseNotification"));
		}

		/// <summary>
		/// Does not wait for the call. A continuation that runs only on fault logs the base
		/// exception, and a null task is ignored.
		/// </summary>
		private void FireAndForgetHubCall(Task task, string operationName)
		{
			task?.ContinueWith(t =>
			{
				Exception exception = t.Exception?.GetBaseException();
				log.Error(operationName + " failed: " + exception?.Message, exception ?? t.Exception);
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		public static string GetVersion()
		{
			return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
		}

		/// <summary>
		/// Does nothing unless logPerformance is set. Uses the first process named arrivalsScreen.
		/// The first NextValue of the % Processor Time counter reads 0, so that first sample is
		/// logged on its own and the second line carries a measured value. All errors are logged as
		/// warnings.
		/// </summary>
		public static void TryLogPerformance(string method = null)
		{
			if (!logPerformance)
				return;

			try
			{
				var arrivalsScreenProcesses = Process.GetProcessesByName("arrivalsScreen");
				if (arrivalsScreenProcesses.Length == 0)
				{
					PluginContext.Log.Warn("arrivalsScreen.exe is not running");
					return;
				}
				Process arrivalsScreenProcess = arrivalsScreenProcesses[0];

				ulong installedMemory = MemoryStatus.CreateInstance().TotalPhys;
				using PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");
				using PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");

				PluginContext.Log.Info($"{method} LogPerf:cpu NextValue: {cpuCounter.NextValue()}");
				PluginContext.Log.Info(
					$"{method} LogPerf:CPU {cpuCounter.NextValue()} / ArrivalsScreenProcess:{arrivalsScreenProcess.WorkingSet64} / totalRAM:{installedMemory / 1024 / 1024}Mb / freeRAM:{ramCounter.NextValue()}Mb");
			}
			catch (Exception ex)
			{
				PluginContext.Log.Warn($"{method} Error: {ex}");
			}
		}

		/// <summary>
		/// UpdateSettingsInternal returns the first four values, plus Error when the debug file is
		/// unreadable. UpdateSettingsByRequest adds Busy, NotInitialized, and Error for thrown
		/// exceptions.
		/// </summary>
		public enum SettingsUpdateResult
		{
			Applied,
			Skipped,
			NotModified,
			RevisionMinusOne,
			Error,
			Busy,
			NotInitialized
		}
	}
}
