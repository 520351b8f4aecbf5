/*
 * Builds the announcer's settings from the stored screen settings and the terminal settings. Build
 * reads the terminal revision once and passes it on: it becomes the schema version, decides
 * whether terminal displays are merged in, and scopes the failure-warning dedup. CollectScreens
 * yields the ordered screen list. Each screen is mapped to a display entry, the same list is
 * merged into one external-number-source list, and the order-number part is read last, straight
 * from the terminal data. The warned-failure set is the only state kept between calls, and it is
 * guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Собирает настройки поющего дисплея. Версия схемы (<c>SchemaVersion</c>) — ревизия
    /// <see cref="TerminalSettings"/>, настройки экранов — из <see cref="ScreenSettingsStore"/>,
    /// дополненные дисплеями из терминальных настроек.
    /// </summary>
    public class SoundSettingsProvider
    {
        /// <summary>
        /// Shared entry meaning "every source", with the fixed Id -3. It is returned whenever a
        /// screen has no selected sources, and the lists hold this same instance.
        /// </summary>
        private static readonly ExternalNumberSourceSetting AllSources = new ExternalNumberSourceSetting
        {
            Id = -3,
            Name = "Все источники"
        };

        private readonly ScreenSettingsStore screenSettingsStore;
        private readonly TerminalSettings terminalSettings;

        // Сбои построения настроек пишутся в лог по одному разу на ревизию терминальных
        // настроек: дисплей опрашивается каждую секунду, а без ограничения ошибку пишет
        // каждое из этих обращений.
        private long warnedFailuresRevision;
        private readonly object warnedFailuresSync = new object();
        /// <summary>
        /// Display keys already warned about for warnedFailuresRevision. The set is cleared when
        /// the revision changes, so each key is warned at most once per revision.
        /// </summary>
        private readonly HashSet<string> warnedFailures = new HashSet<string>(StringComparer.Ordinal);

        public SoundSettingsProvider(ScreenSettingsStore screenSettingsStore, TerminalSettings terminalSettings)
        {
            this.screenSettingsStore = screenSettingsStore
                ?? throw new ArgumentNullException(nameof(screenSettingsStore));
            this.terminalSettings = terminalSettings
                ?? throw new ArgumentNullException(nameof(terminalSettings));
        }

        public SoundSettings Build()
        {
            var settings = new SoundSettings();

            // Ревизия терминальных настроек — версия схемы для дисплея.
            var revision = terminalSettings.Revision;
            // The same revision value also feeds CollectScreens and the warning dedup, so all
            // three agree within one call.
            settings.SchemaVersion = (int)revision;

            var screens = CollectScreens(revision);
            foreach (var screen in screens)
            {
                settings.Displays.Add(MapDisplay(screen));
            }

            // Merged from the final screen list, so displays built from terminal settings
            // contribute their sources too.
            settings.ExternalOrderNumberSources = MergeExternalNumberSources(screens);
            FillOrderNumberDisplay(settings);

            return settings;
        }

        /// <summary>
        /// Экраны для дисплея: дисплеи из терминальных настроек, где для дисплея с сохранёнными
        /// настройками экрана берутся сохранённые, и затем остальные сохранённые экраны.
        /// Пока ревизия терминальных настроек не положительна, отдаются только сохранённые экраны.
        /// </summary>
        private List<ScreenSettingsRequest> CollectScreens(long revision)
        {
            // Example: terminal displays A and B with stored screens B and C give A (built), B
            // (stored) and C (stored). The diagnostic line then shows screens=[B,C] and terminal
            // settings=[A].
            var screens = screenSettingsStore.GetAll();
            // For a zero or negative revision, terminal data is not read at all, so nothing is
            // warned or logged and the stored list is returned as it is.
            if (revision <= 0)
            {
                return screens;
            }

            // Stored screens indexed by DisplayId. Null screens and null ids are skipped, and with
            // duplicate ids the first stored screen wins.
            var stored = new Dictionary<string, ScreenSettingsRequest>(StringComparer.Ordinal);
            foreach (var screen in screens)
            {
                if (screen?.DisplayId != null && !stored.ContainsKey(screen.DisplayId))
                {
                    stored[screen.DisplayId] = screen;
                }
            }

            // Terminal data that is not a JToken is passed as null by the as-cast.
            var fromTerminal = TerminalDisplaySettingsBuilder.Build(
                terminalSettings.Data as JToken, terminalSettings.CurrentTerminalGroupId);
            // The same skipped keys are also repeated in the Info line below on every call,
            // without dedup.
            LogFailures(revision, fromTerminal.Failures);

            // Порядок дисплеев — как в терминальных настройках; сохранённые настройки экрана
            // заменяют построенные из терминальных настроек.
            var displays = new List<ScreenSettingsRequest>();
            // Every display id placed so far, so the second loop adds only stored screens the
            // terminal did not list.
            var emitted = new HashSet<string>(StringComparer.Ordinal);
            var fromScreens = new List<string>();
            var fromPanels = new List<string>();
            foreach (var built in fromTerminal.Displays)
            {
                if (stored.TryGetValue(built.DisplayId, out var own))
                {
                    displays.Add(own);
                    fromScreens.Add(built.DisplayId);
                }
                else
                {
                    displays.Add(built);
                    fromPanels.Add(built.DisplayId);
                }

                emitted.Add(built.DisplayId);
            }

            foreach (var screen in screens)
            {
                // HashSet.Add both tests and records the id in one step, which also drops later
                // duplicate ids among the stored screens.
                if (screen?.DisplayId != null && emitted.Add(screen.DisplayId))
                {
                    displays.Add(screen);
                    fromScreens.Add(screen.DisplayId);
                }
            }

            // Диагностика: какие дисплеи взяты из сохранённых экранов, какие построены
            // из терминальных настроек и какие пропущены.
            PluginContext.Log.Info(
                $"[sound-settings] Displays for DigitalVoice, revision {revision}: " +
                $"from screens=[{string.Join(",", fromScreens)}], " +
                $"from terminal settings=[{string.Join(",", fromPanels)}], " +
                $"skipped=[{string.Join(",", fromTerminal.Failures.Select(x => x.DisplayKey))}]");

            return displays;
        }

        private void LogFailures(long revision, List<TerminalDisplaySettingsFailure> failures)
        {
            // The revision check, the reset and the set updates share one lock, so concurrent
            // Build calls cannot warn twice for one key or clear the set mid-loop.
            lock (warnedFailuresSync)
            {
                // A new revision starts a fresh set, so a display that fails again after a
                // settings change is warned again.
                if (warnedFailuresRevision != revision)
                {
                    warnedFailuresRevision = revision;
                    warnedFailures.Clear();
                }

                foreach (var failure in failures)
                {
                    if (!warnedFailures.Add(failure.DisplayKey))
                    {
                        continue;
                    }

                    PluginContext.Log.Warn(
                        $"[sound-settings] Display '{failure.DisplayKey}' was skipped while building " +
                        $"DigitalVoice settings from terminal settings revision {revision}: {failure.Reason}");
                }
            }
        }

        /// <summary>
        /// Union of all screens' sources in first-seen order, deduplicated by Id and Name. No
        /// screens gives null. A screen with a null list short-circuits to the single all-sources
        /// entry, while an empty list adds nothing. Example: [(1,x)] and [(1,x),(2,y)] give
        /// [(1,x),(2,y)], and adding a screen with null sources gives [AllSources].
        /// </summary>
        private static List<ExternalNumberSourceSetting> MergeExternalNumberSources(
            List<ScreenSettingsRequest> screens)
        {
            if (screens == null || screens.Count == 0)
            {
                return null;
            }

            var merged = new List<ExternalNumberSourceSetting>();
            foreach (var screen in screens)
            {
                var sources = screen?.ExternalOrderNumberSources;
                // дисплей без выбранных источников отображает номера всех источников
                if (sources == null)
                {
                    return new List<ExternalNumberSourceSetting> { AllSources };
                }

                foreach (var source in sources)
                {
                    if (source != null && !ContainsSource(merged, source))
                    {
                        merged.Add(new ExternalNumberSourceSetting { Id = source.Id, Name = source.Name });
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// A source matches only when both its Id and its ordinal Name are equal, so the same Id
        /// with a different Name counts as a distinct source.
        /// </summary>
        private static bool ContainsSource(
            List<ExternalNumberSourceSetting> sources, ExternalNumberSourceSetting candidate)
        {
            foreach (var source in sources)
            {
                if (source.Id == candidate.Id
                    && string.Equals(source.Name, candidate.Name, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private void FillOrderNumberDisplay(SoundSettings settings)
        {
            // Copied even when Data is null.
            settings.HideExternalNumbers = terminalSettings.HideExternalNumbers;

            var data = terminalSettings.Data;
            if (data == null)
            {
                return;
            }

            try
            {
                // Data is serialized to JSON and read back as SoundData, so only its Orders list
                // is picked out, whatever runtime type Data has.
                var soundData = JsonConvert.DeserializeObject<SoundData>(JsonConvert.SerializeObject(data));
                // A missing or null Orders leaves OrderNumberSources as SoundSettings initialises
                // it.
                if (soundData?.Orders != null)
                {
                    settings.OrderNumberSources = soundData.Orders;
                }
            }
            catch (Exception e)
            {
                // The message is logged on every call, and the rest of the settings is still
                // returned.
                PluginContext.Log.Warn("SoundSettingsProvider: unable to read order number settings: " + e.Message);
            }
        }

        /// <summary>
        /// Expects a non-null screen. Areas and popups reach the display as one Areas list, areas
        /// first and then popups.
        /// </summary>
        private static SoundDisplaySettings MapDisplay(ScreenSettingsRequest screen)
        {
            return new SoundDisplaySettings
            {
                Code = screen.DisplayId,
                OrderTypes = MapDisplayOrderTypes(screen.OrderTypes),
                OrderTypeFilter = CopyList(screen.OrderTypeFilter),
                ShowOrderSources = ListedValues(screen.Sources),
                TableFilterMode = MapTableMode(screen.Tables),
                SelectedTables = ListedValues(screen.Tables),
                TerminalGroups = NormalizeTerminalGroups(screen.TerminalGroups),
                // области и попапы экрана
                Areas = MapAreas((screen.Areas ?? new List<ElementFilter>())
                    .Concat(screen.Popups ?? new List<ElementFilter>())),
                ExternalOrderNumberSources = CopyExternalNumberSources(screen.ExternalOrderNumberSources)
            };
        }

        /// <summary>
        /// Elements with no statuses are dropped, so an area or popup is sent only when it selects
        /// at least one status.
        /// </summary>
        private static List<SoundAreaSettings> MapAreas(IEnumerable<ElementFilter> elements)
        {
            return elements
                .Where(element => element?.Statuses != null && element.Statuses.Count > 0)
                .Select(element => new SoundAreaSettings
                {
                    OrderTypes = ListedValues(element.OrderTypes)
                        .Select(MapAreaOrderType)
                        .ToList(),
                    DisplayOrderSources = MapSourceMode(element.Sources),
                    SelectOrderSources = ListedValues(element.Sources)
                })
                .ToList();
        }

        // Фильтр типов заказа в режиме «не использовать» передаётся дисплею как "notUse",
        // в остальных режимах — выбранные типы.
        private static List<string> MapDisplayOrderTypes(ValueFilter filter)
        {
            if (filter == null)
            {
                return new List<string>();
            }

            // Show and Hide both send their values, so the filter mode itself is not passed on.
            return filter.Mode == FilterMode.Any
                ? new List<string> { SoundFilterModes.NotUse }
                : CopyList(filter.Values);
        }

        /// <summary>
        /// Only the two delivery service types are renamed, and any other value passes through
        /// unchanged. For example, "deliverybyclient" becomes "selfPickup".
        /// </summary>
        private static string MapAreaOrderType(string orderServiceType)
        {
            switch (orderServiceType)
            {
                case "deliverybycourier":
                    return "delivery";
                case "deliverybyclient":
                    return "selfPickup";
                default:
                    return orderServiceType;
            }
        }

        private static string MapSourceMode(ValueFilter filter)
        {
            // A null filter and Any both give "allSources".
            switch (filter?.Mode)
            {
                case FilterMode.Show:
                    return "displaySelectively";
                case FilterMode.Hide:
                    return "hide";
                default:
                    return "allSources";
            }
        }

        private static string MapTableMode(ValueFilter filter)
        {
            // A null filter and Any both give "notUse".
            switch (filter?.Mode)
            {
                case FilterMode.Show:
                    return SoundFilterModes.ShowTables;
                case FilterMode.Hide:
                    return SoundFilterModes.HideTables;
                default:
                    return SoundFilterModes.NotUse;
            }
        }

        // выбранные значения: в режиме «не использовать» список не учитывается
        private static List<string> ListedValues(ValueFilter filter)
        {
            // Values are sent only for Show and Hide. The mode itself travels separately through
            // MapSourceMode or MapTableMode.
            return filter != null && filter.Mode != FilterMode.Any
                ? CopyList(filter.Values)
                : new List<string>();
        }

        private static List<ExternalNumberSourceSetting> CopyExternalNumberSources(
            List<ExternalNumberSourceSetting> sources)
        {
            // Per-display version of the merge: null becomes the all-sources entry, and otherwise
            // null items and Id+Name duplicates are dropped.
            if (sources == null)
            {
                return new List<ExternalNumberSourceSetting> { AllSources };
            }

            var copy = new List<ExternalNumberSourceSetting>();
            foreach (var source in sources)
            {
                if (source != null && !ContainsSource(copy, source))
                {
                    copy.Add(new ExternalNumberSourceSetting { Id = source.Id, Name = source.Name });
                }
            }

            return copy;
        }

        private static List<string> NormalizeTerminalGroups(List<Guid> groups)
        {
            // Guids are written in the "D" format, and duplicates are removed after formatting,
            // keeping first-seen order.
            return (groups ?? new List<Guid>())
                .Select(groupId => groupId.ToString("D"))
                .Distinct()
                .ToList();
        }

        private static List<string> CopyList(List<string> values)
        {
            // Always a new list, so later changes to the screen's list do not reach the settings
            // object.
            return values != null ? new List<string>(values) : new List<string>();
        }

        private sealed class SoundData
        {
            public List<SoundOrderNumberSource> Orders { get; set; }
        }
    }
}
