using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// Обёртка над механизмами межпроцессного взаимодействия с плагином DigitalVoice:
	/// внешние операции для озвучки вызовов и получения настроек озвучки, а также
	/// внешний вызов для уведомлений DigitalVoice об изменении настроек.
	/// </summary>
	public class ExternalOperationService : IDisposable
	{
		public const string DigitalVoiceServiceName = "Brarovo.Front.Api.DigitalSignage.DigitalVoice";
		public const string ArrivalsSettingsChangedMethod = "ArrivalsSettingsChanged";
		/// <summary>
		/// The camelCase resolver applies only to the settings reply from GetSoundSettings. The
		/// hand-built JObject replies set their key names directly.
		/// </summary>
		private static readonly JsonSerializerSettings SoundSettingsJsonSettings = new JsonSerializerSettings
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver()
		};

		/// <summary>
		/// Окно дебаунса для отложенного ArrivalsSettingsChanged: за одну серию
		/// изменения настроек может сработать несколько событий — шлём одно
		/// уведомление после затихания событий.
		/// </summary>
		private static readonly TimeSpan DigitalVoiceNotificationDebounce = TimeSpan.FromSeconds(2);

		private readonly SoundPlayService soundPlayService;
		private readonly TerminalSettings terminalSettings;
		private readonly SoundSettingsProvider soundSettingsProvider;
		private readonly Timer digitalVoiceNotificationTimer;
		private int disposeState;

		public ExternalOperationService(
			SoundPlayService soundPlayService,
			TerminalSettings terminalSettings,
			SoundSettingsProvider soundSettingsProvider)
		{
			this.soundPlayService = soundPlayService ?? throw new ArgumentNullException(nameof(soundPlayService));
			this.terminalSettings = terminalSettings ?? throw new ArgumentNullException(nameof(terminalSettings));
			this.soundSettingsProvider = soundSettingsProvider ?? throw new ArgumentNullException(nameof(soundSettingsProvider));
			// The timer is created stopped, with infinite due time and period. It fires only after
			// ScheduleDigitalVoiceSettingsChangedNotification arms it, and then it fires only
			// once.
			this.digitalVoiceNotificationTimer = new Timer(_ => NotifyDigitalVoiceSettingsChanged(), null,
				Timeout.Infinite, Timeout.Infinite);
		}

		public void Dispose()
		{
			// The Interlocked.Exchange call makes Dispose idempotent across threads. Only the
			// first caller disposes the timer.
			if (Interlocked.Exchange(ref disposeState, 1) != 0)
				return;

			digitalVoiceNotificationTimer.Dispose();
		}

		/// <summary>
		/// Внешняя операция PlaySound (возвращает результат):
		/// тело запроса — объект PlaySoundRequest с полями:
		///   soundFilePath – (обязательное) путь к звуковому файлу;
		///   code          – (необязательное) отображаемый номер заказа/вызова;
		///   orderId       – (необязательное) идентификатор заказа;
		///   kitchenOrderId – (необязательное) идентификатор заказа на кухне.
		/// Возвращает JSON без форматирования: {"accepted":true} для принятого запроса либо
		/// {"accepted":false,"errorCode":"...","errorMessage":"..."} для отклонённого
		/// запроса или ошибки воспроизведения.
		/// </summary>
		public string PlaySound((string request, string caller, int moduleId, Guid terminalId) ctx)
		{
			PluginContext.Log.Info($@"ExternalOperation PlaySound called by '{ctx.caller}'. Request: {ctx.request}");

			// A missing, empty or malformed request string yields a null request, which is
			// reported below.
			PlaySoundRequest request = null;
			try
			{
				request = JsonConvert.DeserializeObject<PlaySoundRequest>(ctx.request);
			}
			catch (Exception ex) when (ex is JsonException || ex is ArgumentNullException)
			{
				PluginContext.Log.Warn($"ExternalOperation PlaySound: {ex.Message}");
			}
			string soundFilePath = request?.SoundFilePath;

			if (string.IsNullOrEmpty(soundFilePath))
			{
				// The message tells a request that could not be parsed apart from a parsed request
				// with no path.
				string errorMessage = request == null ? "failed to deserialize request (request is null)" : "SoundFilePath is empty, nothing to play";
				PluginContext.Log.Warn($"ExternalOperation PlaySound: {errorMessage}.");
				return new JObject
				{
					["accepted"] = false,
					["errorCode"] = "InvalidRequest",
					["errorMessage"] = errorMessage
				}.ToString(Formatting.None);
			}

			string displayCode = request?.Code;

			PluginContext.Log.Info($"ExternalOperation PlaySound: parsed SoundFilePath={soundFilePath}, displayCode={displayCode ?? string.Empty}, orderId={request.OrderId ?? string.Empty}, kitchenOrderId={request.KitchenOrderId ?? string.Empty}, caller={ctx.caller}, moduleId={ctx.moduleId}, terminalId={ctx.terminalId}");

			// A false result becomes a PlayFailed reply. An exception thrown by Play is not caught
			// here.
			bool played = soundPlayService.Play(soundFilePath, displayCode, request.OrderId, request.KitchenOrderId);

			if (!played)
			{
				return new JObject
				{
					["accepted"] = false,
					["errorCode"] = "PlayFailed",
					["errorMessage"] = $@"Failed to play sound: {soundFilePath}"
				}.ToString(Formatting.None);
			}

			return new JObject { ["accepted"] = true }.ToString(Formatting.None);
		}

		/// <summary>
		/// Внешняя операция PlaySoundSettings (возвращает результат):
		/// возвращает JSON с настройками озвучки (см. SoundSettings), сериализованными
		/// в camelCase; при ошибке построения настроек —
		/// {"errorCode":"SettingsUnavailable","errorMessage":"..."}.
		/// </summary>
		public string GetSoundSettings((string request, string caller, int moduleId, Guid terminalId) ctx)
		{
			PluginContext.Log.Info($"ExternalOperation PlaySoundSettings called by '{ctx.caller}' (moduleId={ctx.moduleId}).");
			// Any failure in Build or in serialization becomes a SettingsUnavailable reply instead
			// of reaching the caller. That reply has no "accepted" field.
			try
			{
				SoundSettings settings = soundSettingsProvider.Build();
				string json = JsonConvert.SerializeObject(settings, SoundSettingsJsonSettings);
				PluginContext.Log.Info($"ExternalOperation PlaySoundSettings: returning voice settings. Displays={settings.Displays.Count}.");
				return json;
			}
			catch (Exception e)
			{
				PluginContext.Log.Error($"ExternalOperation PlaySoundSettings failed: {e.Message}", e);
				return new JObject
				{
					["errorCode"] = "SettingsUnavailable",
					["errorMessage"] = $@"Failed to build voice settings: {e.Message}"
				}.ToString(Formatting.None);
			}
		}

		/// <summary>
		/// Планирует отправку ArrivalsSettingsChanged с дебаунсом: повторный вызов
		/// в окне <see cref="DigitalVoiceNotificationDebounce"/> перезапускает таймер,
		/// так что серия изменений даёт одно уведомление.
		/// </summary>
		public void ScheduleDigitalVoiceSettingsChangedNotification()
		{
			// After Dispose, scheduling does nothing. The catch below covers a Dispose that lands
			// between this check and Change.
			if (Volatile.Read(ref disposeState) != 0)
				return;
			try
			{
				// Each call restarts the countdown with no period. For example, calls at 0 s, 1 s
				// and 1.5 s produce one notification at 3.5 s.
				digitalVoiceNotificationTimer.Change(DigitalVoiceNotificationDebounce, Timeout.InfiniteTimeSpan);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Внешний вызов плагину DigitalVoice об изменении настроек; ревизия — в args ({"revision":N}).
		/// Уведомление отправляется во все модули, предоставляющие операцию ArrivalsSettingsChanged.
		/// </summary>
		public void NotifyDigitalVoiceSettingsChanged()
		{
			// This runs on the timer's thread-pool callback. The outer catch keeps any exception
			// from escaping that thread.
			try
			{
				// Item1 is used as the module id, and Item2 and Item3 are matched
				// case-insensitively. Distinct gives a module that lists the operation more than
				// once a single call.
				List<int> moduleIds = PluginContext.Operations.GetExternalOperations()
					.Where(o => string.Equals(o.Item2, DigitalVoiceServiceName, StringComparison.OrdinalIgnoreCase)
						&& string.Equals(o.Item3, ArrivalsSettingsChangedMethod, StringComparison.OrdinalIgnoreCase))
					.Select(o => o.Item1)
					.Distinct()
					.ToList();
				if (moduleIds.Count == 0)
				{
					PluginContext.Log.Info("[DigitalVoice] DigitalVoice plugin not found - settings change notification was not sent.");
					return;
				}
				// The revision is read at send time, so a debounced series reports the latest
				// revision.
				string args = JsonConvert.SerializeObject(new { revision = terminalSettings.Revision });
				foreach (int moduleId in moduleIds)
				{
					// Each module has its own try block, so one failing module does not stop the
					// rest from being notified.
					try
					{
						PluginContext.Operations.CallExternalOperation<string, string>(moduleId,
							DigitalVoiceServiceName, ArrivalsSettingsChangedMethod, args, null, null, null);
						PluginContext.Log.Info($"[DigitalVoice] Settings change notification sent (moduleId={moduleId}, revision={terminalSettings.Revision}).");
					}
					catch (Exception e)
					{
						PluginContext.Log.Warn($"[DigitalVoice] Failed to send settings change notification (moduleId={moduleId}): {e.Message}");
					}
				}
			}
			catch (Exception e)
			{
				PluginContext.Log.Error($"[DigitalVoice] Failed to send settings change notification: {e.Message}", e);
			}
		}
	}
}
