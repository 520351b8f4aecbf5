using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Настройки экранов (displays), присланные клиентским frontend. Каждый
    /// подключённый экран шлёт UpdateScreenSettings со своим displayId; хранится
    /// словарь «displayId → настройки».
    /// </summary>
    public class ScreenSettingsStore
    {
        public static ScreenSettingsStore Instance { get; } = new ScreenSettingsStore();

        private readonly object sync = new object();
        private readonly Dictionary<string, ScreenSettingsRequest> screens =
            new Dictionary<string, ScreenSettingsRequest>();
        private readonly Dictionary<string, string> filterSignatures =
            new Dictionary<string, string>();

        /// <summary>
        /// Запоминает настройки экрана. Сравнивается только ФИЛЬТРАЦИОННАЯ часть настроек
        /// (всё, кроме IsReady): возвращает true, когда она изменилась или экран прислал её впервые.
        /// </summary>
        public bool Update(ScreenSettingsRequest settings)
        {
            if (settings == null || string.IsNullOrWhiteSpace(settings.DisplayId))
            {
                // Настройки без displayId не сохраняются, в лог пишется предупреждение.
                PluginContext.Log.Warn(
                    $"Screen settings update ignored: empty displayId (areas={settings?.Areas?.Count ?? 0}). " +
                    "This usually means the web frontend is an old build sending the previous format.");
                return false;
            }

            lock (sync)
            {
                screens[settings.DisplayId] = settings;

                var signature = ComputeFilterSignature(settings);
                bool changed = !filterSignatures.TryGetValue(settings.DisplayId, out var previous) || previous != signature;
                if (changed)
                {
                    filterSignatures[settings.DisplayId] = signature;
                }

                return changed;
            }
        }

        // Весь фильтрационный кусок настроек одной строкой для сравнения (IsReady не входит).
        private static string ComputeFilterSignature(ScreenSettingsRequest settings) =>
            JsonConvert.SerializeObject(new
            {
                settings.ExternalOrderNumberSources,
                settings.TerminalGroups,
                settings.OrderTypeFilter,
                settings.Queues,
                settings.OrderTypes,
                settings.Sources,
                settings.Tables,
                settings.Areas,
                settings.Popups,
            });

        /// <summary>Все уникальные ExternalDataKeys со всех подключённых экранов (для запроса данных ПМО).</summary>
        public List<string> GetAllExternalDataKeys()
        {
            lock (sync)
            {
                return screens.Values
                    .SelectMany(s => s.ExternalDataKeys ?? Enumerable.Empty<string>())
                    .Distinct()
                    .ToList();
            }
        }

        /// <summary>Идентификаторы всех известных экранов.</summary>
        public List<string> GetScreenIds()
        {
            lock (sync)
            {
                return screens.Keys.ToList();
            }
        }

        /// <summary>Все известные настройки экранов.</summary>
        public List<ScreenSettingsRequest> GetAll()
        {
            lock (sync)
            {
                return screens.Values.ToList();
            }
        }

        /// <summary>Настройки одного экрана или null, если экран ещё ни разу не присылал настройки.</summary>
        public ScreenSettingsRequest Get(string displayId)
        {
            if (string.IsNullOrEmpty(displayId))
            {
                return null;
            }

            lock (sync)
            {
                return screens.TryGetValue(displayId, out var settings) ? settings : null;
            }
        }

        /// <summary>
        /// Есть ли хотя бы один заказ с таким кухонным статусом на каком-либо экране (в его зонах
        /// или попапах). null — экраны ещё ни разу не присылали настройки; решать вызывающему коду.
        /// </summary>
        public bool? KitchenStatusInAnyArea(string kitchenStatus)
        {
            lock (sync)
            {
                if (screens.Count == 0)
                {
                    return null;
                }

                return screens.Values
                    .SelectMany(display => (display.Areas ?? Enumerable.Empty<ElementFilter>())
                        .Concat(display.Popups ?? Enumerable.Empty<ElementFilter>()))
                    .Where(element => element != null)
                    .Any(element =>
                        AreaStatusSelection.Match(
                            AreaStatusSelection.Read(element.StatusType, element.Statuses),
                            kitchenStatus,
                            null,
                            null) != null);
            }
        }
    }
}
