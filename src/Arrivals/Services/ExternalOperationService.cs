/*
 * Exposes the plugin's external operations and its outgoing DigitalVoice notification. PlaySound
 * parses a JSON request and hands the path and codes to SoundPlayService, and GetSoundSettings
 * serializes what SoundSettingsProvider builds. Both report expected failures as compact JSON
 * objects with errorCode and errorMessage. Saving settings calls
 * ScheduleDigitalVoiceSettingsChangedNotification, which restarts a one-shot timer, so a burst of
 * calls yields one NotifyDigitalVoiceSettingsChanged about two seconds after the last call. That
 * notification sends the current TerminalSettings.Revision to every module registered for the
 * DigitalVoice method, and Dispose stops the timer so later scheduling does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Arrivals.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Handles all external iikoFront calls targeting the <c>Arrivals</c> service
    /// and plugin-to-plugin notifications targeting other plugins.
    /// </summary>
    public class ExternalOperationService : IDisposable
    {
        /// <summary>
        /// Only GetSoundSettings uses these settings; a property such as Displays is written as
        /// "displays".
        /// </summary>
        private static readonly JsonSerializerSettings SoundSettingsJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Name of the external service exposed by the DigitalVoice plugin.
        /// </summary>
        public const string DigitalVoiceServiceName = "Brarovo.Front.Api.DigitalSignage.DigitalVoice";

        /// <summary>
        /// Name of the DigitalVoice external method that Arrivals notifies about settings changes.
        /// </summary>
        public const string ArrivalsSettingsChangedMethod = "ArrivalsSettingsChanged";

        /// <summary>
        /// Quiet period measured from the latest schedule call, since each call pushes the timer's
        /// due time back.
        /// </summary>
        private static readonly TimeSpan DigitalVoiceNotificationDebounce = TimeSpan.FromSeconds(2);

        private readonly SoundPlayService soundPlayService;
        private readonly TerminalSettings terminalSettings;
        private readonly SoundSettingsProvider soundSettingsProvider;
        /// <summary>
        /// One-shot timer whose callback runs on a thread-pool thread, not on the caller's thread.
        /// </summary>
        private readonly Timer digitalVoiceNotificationTimer;
        /// <summary>
        /// Holds 0 while live and 1 once disposed; Interlocked access lets Dispose run its body
        /// only once even under concurrent calls.
        /// </summary>
        private int disposeState;

        public ExternalOperationService(
            SoundPlayService soundPlayService,
            TerminalSettings terminalSettings,
            SoundSettingsProvider soundSettingsProvider)
        {
            this.soundPlayService = soundPlayService ?? throw new ArgumentNullException(nameof(soundPlayService));
            this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
            this.soundSettingsProvider = soundSettingsProvider ?? throw new ArgumentNullException(nameof(soundSettingsProvider));
            // An infinite due time and period create the timer stopped, so nothing fires until
            // ScheduleDigitalVoiceSettingsChangedNotification arms it.
            digitalVoiceNotificationTimer = new Timer(
                _ => NotifyDigitalVoiceSettingsChanged(),
                null,
                System.Threading.Timeout.Infinite,
                System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Stops delayed external notifications during plugin teardown.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposeState, 1) != 0)
                return;

            digitalVoiceNotificationTimer.Dispose();
        }

        /// <summary>
        /// External operation: PlaySound.
        /// Plays a sound file or stops currently playing sound.
        /// Called by iikoFront external operations mechanism.
        /// </summary>
        /// <returns>JSON response: { accepted: true } or { accepted: false, errorCode, errorMessage }</returns>
        public string PlaySound((string requestJson, string callerName, int moduleId, Guid terminalId) ctx)
        {
            PluginContext.Log.Info($"ExternalOperation PlaySound called by '{ctx.callerName}'. Request: {ctx.requestJson}");

            // A missing body, one that is not JSON, and the body "null" yield a null request, and
            // "{}" yields a request with no SoundFilePath; both end in InvalidRequest, with
            // different reasons.
            PlaySoundRequest request = null;
            try
            {
                request = JsonConvert.DeserializeObject<PlaySoundRequest>(ctx.requestJson);
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentNullException)
            {
                PluginContext.Log.Warn($"ExternalOperation PlaySound: {ex.Message}");
            }
            var path = request?.SoundFilePath;
            if (string.IsNullOrEmpty(path))
            {
                var reason = request == null
                    ? "failed to deserialize request (request is null)"
                    : "SoundFilePath is empty, nothing to play";
                PluginContext.Log.Warn($"ExternalOperation PlaySound: {reason}.");
                return new JObject
                {
                    ["accepted"] = false,
                    ["errorCode"] = "InvalidRequest",
                    ["errorMessage"] = reason
                }.ToString(Newtonsoft.Json.Formatting.None);
            }

            // Code, OrderId and KitchenOrderId may be null; they are logged as empty strings but
            // passed to Play unchanged.
            var displayCode = request.Code;
            PluginContext.Log.Info(
                "ExternalOperation PlaySound: parsed " +
                $"SoundFilePath={path}, displayCode={displayCode ?? string.Empty}, orderId={request.OrderId ?? string.Empty}, kitchenOrderId={request.KitchenOrderId ?? string.Empty}, caller={ctx.callerName}, moduleId={ctx.moduleId}, terminalId={ctx.terminalId}");

            // Play reports failure by returning false, which becomes PlayFailed with the path in
            // the message.
            if (!soundPlayService.Play(path, displayCode, request.OrderId, request.KitchenOrderId))
            {
                return new JObject
                {
                    ["accepted"] = false,
                    ["errorCode"] = "PlayFailed",
                    ["errorMessage"] = "Failed to play sound: " + path
                }.ToString(Newtonsoft.Json.Formatting.None);
            }

            return new JObject
            {
                ["accepted"] = true
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// External operation PlaySoundSettings service method.
        /// Returns the sound settings as camelCase JSON, or { errorCode, errorMessage } when they cannot be built.
        /// </summary>
        public string GetSoundSettings((string requestJson, string callerName, int moduleId, Guid terminalId) ctx)
        {
            PluginContext.Log.Info(
                $"ExternalOperation PlaySoundSettings called by '{ctx.callerName}' (moduleId={ctx.moduleId}).");

            try
            {
                // Building, serializing and the log line all run inside the try, so a failure at
                // any step, including reading Displays, returns SettingsUnavailable instead of the
                // JSON.
                var response = soundSettingsProvider.Build();
                var json = JsonConvert.SerializeObject(response, SoundSettingsJsonSettings);

                PluginContext.Log.Info(
                    $"ExternalOperation PlaySoundSettings: returning voice settings. Displays={response.Displays.Count}.");

                return json;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("ExternalOperation PlaySoundSettings failed: " + ex.Message, ex);
                // Unlike the PlaySound responses, this error object has no accepted flag.
                return new JObject
                {
                    ["errorCode"] = "SettingsUnavailable",
                    ["errorMessage"] = "Failed to build voice settings: " + ex.Message
                }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// Schedules one delayed DigitalVoice notification.
        /// Repeated settings save requests collapse into the latest revision.
        /// </summary>
        public void ScheduleDigitalVoiceSettingsChangedNotification()
        {
            // After Dispose, scheduling is silently ignored.
            if (Volatile.Read(ref disposeState) != 0)
                return;

            // Dispose can run between the check above and Change; Change on a disposed timer
            // throws ObjectDisposedException, which is swallowed here.
            try
            {
                // Each call resets the due time with no period, so calls at 0 s, 1 s and 1.5 s
                // produce a single notification at about 3.5 s.
                digitalVoiceNotificationTimer.Change(DigitalVoiceNotificationDebounce, System.Threading.Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Notifies DigitalVoice that Arrivals settings are available from this terminal.
        /// DigitalVoice must call external PlaySoundSettings from this terminal if the revision is newer than the cached one.
        /// </summary>
        public void NotifyDigitalVoiceSettingsChanged()
        {
            try
            {
                // Service and method match case-insensitively, and Distinct gives a module that
                // registers the pair twice only one call.
                var moduleIds = PluginContext.Operations.GetExternalOperations()
                    .Where(o => string.Equals(o.service, DigitalVoiceServiceName, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(o.method, ArrivalsSettingsChangedMethod, StringComparison.OrdinalIgnoreCase))
                    .Select(o => o.moduleId)
                    .Distinct()
                    .ToList();
                // With no matching module the notification is dropped; nothing retries it later.
                if (moduleIds.Count == 0)
                {
                    PluginContext.Log.Info("[DigitalVoice] DigitalVoice plugin not found - settings change notification was not sent.");
                    return;
                }

                // The revision is read when the timer fires, so a delayed notification carries the
                // latest value as {"revision": value}.
                var arg = JsonConvert.SerializeObject(new { revision = terminalSettings.Revision });

                foreach (var moduleId in moduleIds)
                {
                    // Each module gets its own try, so one failing call does not stop the rest.
                    try
                    {
                        // Ignore the response: DigitalVoice pulls PlaySoundSettings by itself.
                        PluginContext.Operations.CallExternalOperation<string, string>(
                            moduleId,
                            DigitalVoiceServiceName,
                            ArrivalsSettingsChangedMethod,
                            arg);
                        PluginContext.Log.Info(
                            $"[DigitalVoice] Settings change notification sent (moduleId={moduleId}, revision={terminalSettings.Revision}).");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn(
                            $"[DigitalVoice] Failed to send settings change notification (moduleId={moduleId}): {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-module calls, such as listing operations or
                // serializing the argument.
                PluginContext.Log.Error("[DigitalVoice] Failed to send settings change notification: " + ex.Message, ex);
            }
        }
    }
}
