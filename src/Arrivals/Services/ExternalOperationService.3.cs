using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Handles external operation requests from other terminal modules and
    /// delegates the actual work to dedicated service classes (e.g. SoundPlayService).
    /// </summary>
    public class ExternalOperationService
    {
        private readonly SoundPlayService soundPlayService;
        private readonly TerminalSettings terminalSettings;

        public ExternalOperationService(
            SoundPlayService soundPlayService,
            TerminalSettings terminalSettings)
        {
            this.soundPlayService = soundPlayService ?? throw new ArgumentNullException(nameof(soundPlayService));
            this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
        }

        /// <summary>
        /// PlaySound: plays a sound file and optionally passes a ticket number to display.
        ///
        /// Supported formats for the request (JSON string containing PlaySoundRequest):
        /// - Format 1: {"SoundFilePath":"path"}
        /// - Format 2 (SoundFilePath + Code): {"SoundFilePath":"path","Code":"32"}
        ///
        /// Response: { accepted, errorCode?, errorMessage? }
        /// </summary>
        public string PlaySound((string input, string callerModuleId, int moduleId, Guid terminalId) ctx)
        {
            PluginContext.Log.Info($"ExternalOperation PlaySound called by '{ctx.callerModuleId}'. Request: {ctx.input}");

            // A null, "null" or malformed input gives a null request.
            PlaySoundRequest request = null;
            try
            {
                request = JsonConvert.DeserializeObject<PlaySoundRequest>(ctx.input);
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentNullException)
            {
                PluginContext.Log.Warn($"ExternalOperation PlaySound: {ex.Message}");
            }
            var soundFilePath = request?.SoundFilePath;

            // Both a failed parse and an empty path end here, so the caller always gets
            // accepted=false with InvalidRequest.
            if (string.IsNullOrEmpty(soundFilePath))
            {
                // Distinguish parse failure from missing field for easier diagnosis:
                // both produce the same response, but the logged reason differs.
                var invalidReason = request == null
                    ? "failed to deserialize request (request is null)"
                    : "SoundFilePath is empty, nothing to play";
                PluginContext.Log.Warn($"ExternalOperation PlaySound: {invalidReason}.");
                return new JObject
                {
                    ["accepted"] = false,
                    ["errorCode"] = "InvalidRequest",
                    ["errorMessage"] = invalidReason
                }.ToString(Formatting.None);
            }

            // Code is optional; a null Code means no ticket number is passed for display.
            var displayCode = request?.Code;
            PluginContext.Log.Info($"ExternalOperation PlaySound: parsed SoundFilePath={soundFilePath}, displayCode={displayCode ?? string.Empty}, caller={ctx.callerModuleId}, moduleId={ctx.moduleId}, terminalId={ctx.terminalId}");

            // The false result is turned into a PlayFailed response; an exception thrown by Play
            // is not caught here.
            var isSuccess = soundPlayService.Play(soundFilePath, displayCode);

            if (!isSuccess)
            {
                return new JObject
                {
                    ["accepted"] = false,
                    ["errorCode"] = "PlayFailed",
                    ["errorMessage"] = "Failed to play sound: " + soundFilePath
                }.ToString(Formatting.None);
            }

            // Success responses carry only accepted=true, with no errorCode or errorMessage keys.
            return new JObject
            {
                ["accepted"] = true
            }.ToString(Formatting.None);
        }
    }
}
