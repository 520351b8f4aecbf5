/*
 * Builds a SoundSettings snapshot for the DigitalVoice player from two sources: screens stored in
 * ScreenSettingsStore and displays derived from the terminal settings data. When the terminal
 * revision is positive, CollectScreens merges the two per display id, with a stored screen taking
 * the place of the derived display of the same id, and logs once per revision each display that
 * could not be built. Each resulting screen is then mapped to a display entry whose lists are
 * copied and whose modes, terminal groups and sources are normalized. The external number sources
 * of all screens are merged, and the order number rules are read from the raw terminal data. The
 * only mutable state is the set of already-warned failures, which is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Current display settings for player.
    /// </summary>
    /// <remarks>
    /// Explicit screen settings and terminal settings are merged into one effective set of displays.
    /// </remarks>
    public class SoundSettingsProvider
    {
        private readonly ScreenSettingsStore screenSettingsStore;
        private readonly TerminalSettings terminalSettings;
        /// <summary>
        /// warnedFailures and warnedFailuresRevision together record which failures have already
        /// been warned about for the current revision; both are accessed only under this lock.
        /// </summary>
        private readonly object warnedFailuresSync = new object();
        private readonly HashSet<string> warnedFailures =
            new HashSet<string>(StringComparer.Ordinal);
        private long warnedFailuresRevision;
        /// <summary>
        /// Placeholder entry returned when a screen has no source list; the same static instance is
        /// put into every list that needs it.
        /// </summary>
        private static readonly ExternalNumberSourceSetting AllSources =
            new ExternalNumberSourceSetting
            {
                Id = -3,
                Name = "Все источники"
            };

        /// <summary>
        /// DigitalVoice player settings source.
        /// </summary>
        public SoundSettingsProvider(
            ScreenSettingsStore screenSettingsStore,
            TerminalSettings terminalSettings)
        {
            this.screenSettingsStore = screenSettingsStore
                ?? throw new ArgumentNullException("screenSettingsStore");
            this.terminalSettings = terminalSettings
                ?? throw new ArgumentNullException("terminalSettings");
        }

        /// <summary>
        /// Create a current settings snapshot.
        /// </summary>
        public SoundSettings Build()
        {
            var settings = new SoundSettings();
            // The revision is read once, so the schema version and the merge both use the same
            // value.
            var revision = terminalSettings.Revision;
            settings.SchemaVersion = (int)revision;
            List<ScreenSettingsRequest> screens = CollectScreens(revision);
            foreach (ScreenSettingsRequest screen in screens)
            {
                settings.Displays.Add(MapDisplay(screen));
            }
            settings.ExternalOrderNumberSources = MergeExternalNumberSources(screens);

            FillOrderNumberDisplay(settings);
            return settings;
        }

        /// <summary>
        /// With a revision of 0 or less, the stored screens are returned as they are: terminal data
        /// is ignored and nothing is logged.
        /// </summary>
        private List<ScreenSettingsRequest> CollectScreens(long revision)
        {
            List<ScreenSettingsRequest> explicitScreens =
                screenSettingsStore.GetAll();
            if (revision <= 0)
            {
                return explicitScreens;
            }

            // For duplicate display ids the first stored screen wins; null screens and null ids
            // are skipped.
            var explicitByDisplay =
                new Dictionary<string, ScreenSettingsRequest>(
                    StringComparer.Ordinal);
            foreach (ScreenSettingsRequest screen in explicitScreens)
            {
                if (screen?.DisplayId != null
                    && !explicitByDisplay.ContainsKey(screen.DisplayId))
                {
                    explicitByDisplay[screen.DisplayId] = screen;
                }
            }

            TerminalDisplaySettings terminalDisplays =
                TerminalDisplaySettingsBuilder.Build(
                    terminalSettings.Data as Newtonsoft.Json.Linq.JToken,
                    terminalSettings.CurrentTerminalGroupId);
            LogFailures(revision, terminalDisplays.Failures);

            var result = new List<ScreenSettingsRequest>();
            var addedDisplayIds = new HashSet<string>(StringComparer.Ordinal);
            var fromScreens = new List<string>();
            var fromTerminalSettings = new List<string>();

            // The order of the terminal displays sets the order of the output, and a stored screen
            // with the same id takes the place of the derived entry.
            foreach (ScreenSettingsRequest display in terminalDisplays.Displays)
            {
                ScreenSettingsRequest explicitScreen;
                if (explicitByDisplay.TryGetValue(
                        display.DisplayId,
                        out explicitScreen))
                {
                    result.Add(explicitScreen);
                    fromScreens.Add(display.DisplayId);
                }
                else
                {
                    result.Add(display);
                    fromTerminalSettings.Add(display.DisplayId);
                }

                // Recording the id keeps the loop below from adding the stored screen a second
                // time.
                addedDisplayIds.Add(display.DisplayId);
            }

            // Stored screens not matched above are appended in store order; HashSet.Add returns
            // false for an id already taken, so store duplicates are dropped.
            foreach (ScreenSettingsRequest explicitScreen in explicitScreens)
            {
                if (explicitScreen?.DisplayId != null
                    && addedDisplayIds.Add(explicitScreen.DisplayId))
                {
                    result.Add(explicitScreen);
                    fromScreens.Add(explicitScreen.DisplayId);
                }
            }

            // Written on every Build with a positive revision, unlike the failure warnings, which
            // are deduplicated.
            PluginContext.Log.Info(
                $"[sound-settings] Displays for DigitalVoice, revision {revision}: "
                + $"from screens=[{string.Join(",", fromScreens)}], "
                + $"from terminal settings=[{string.Join(",", fromTerminalSettings)}], "
                + $"skipped=[{string.Join(",", System.Linq.Enumerable.Select(terminalDisplays.Failures, x => x.DisplayKey))}]");

            return result;
        }

        /// <summary>
        /// The set is cleared whenever the revision changes, so each failing display key is warned
        /// about once per revision: failures A and B at revision 5 log once, repeated Builds at 5
        /// stay silent, and revision 6 logs them again.
        /// </summary>
        private void LogFailures(
            long revision,
            List<TerminalDisplaySettingsFailure> failures)
        {
            lock (warnedFailuresSync)
            {
                if (warnedFailuresRevision != revision)
                {
                    warnedFailuresRevision = revision;
                    warnedFailures.Clear();
                }

                foreach (TerminalDisplaySettingsFailure failure in failures)
                {
                    if (!warnedFailures.Add(failure.DisplayKey))
                    {
                        continue;
                    }

                    PluginContext.Log.Warn(
                        $"[sound-settings] Display '{failure.DisplayKey}' was skipped while building "
                        + $"DigitalVoice settings from terminal settings revision {revision}: "
                        + failure.Reason);
                }
            }
        }

        /// <summary>
        /// No screens gives null. Any screen with a null list, or a null screen, makes the result
        /// just AllSources. Otherwise the sources are copied and deduplicated by Id and Name, so
        /// [{1,A}] and [{1,A},{2,B}] merge into [{1,A},{2,B}]; an empty list adds nothing.
        /// </summary>
        private static List<ExternalNumberSourceSetting>
            MergeExternalNumberSources(List<ScreenSettingsRequest> screens)
        {
            if (screens == null || screens.Count == 0)
            {
                return null;
            }

            var result = new List<ExternalNumberSourceSetting>();
            foreach (ScreenSettingsRequest screen in screens)
            {
                List<ExternalNumberSourceSetting> sources =
                    screen?.ExternalOrderNumberSources;
                if (sources == null)
                {
                    return new List<ExternalNumberSourceSetting> { AllSources };
                }

                foreach (ExternalNumberSourceSetting source in sources)
                {
                    if (source == null || ContainsSource(result, source))
                    {
                        continue;
                    }

                    result.Add(new ExternalNumberSourceSetting
                    {
                        Id = source.Id,
                        Name = source.Name
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Linear scan; a match needs both an equal Id and an ordinally equal Name.
        /// </summary>
        private static bool ContainsSource(
            List<ExternalNumberSourceSetting> sources,
            ExternalNumberSourceSetting candidate)
        {
            foreach (ExternalNumberSourceSetting source in sources)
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
            // Set before the null check, so the flag is copied even when there is no data.
            settings.HideExternalNumbers = terminalSettings.HideExternalNumbers;
            if (terminalSettings.Data == null)
            {
                return;
            }

            try
            {
                // A serialize-and-deserialize round trip turns whatever object Data holds into the
                // typed SoundData; Newtonsoft matches property names case-insensitively, so an
                // "orders" key fills Orders.
                string soundSettings =
                    Newtonsoft.Json.JsonConvert
                        .SerializeObject(terminalSettings.Data);
                var data = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<SoundData>(soundSettings);
                if (data?.Orders != null)
                {
                    settings.OrderNumberSources = data.Orders;
                }
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, and OrderNumberSources keeps its default
                // value.
                PluginContext.Log.Warn(
                    "SoundSettingsProvider: unable to read order number settings: "
                    + ex.Message);
            }
        }

        private sealed class SoundData
        {
            /// <summary>
            /// Rules for assigning the sound number to an order.
            /// </summary>
            public List<SoundOrderNumberSource> Orders { get; set; }
        }

        /// <summary>
        /// The lists are copied, so the snapshot does not share list instances with the stored
        /// screens; the table mode is derived together with SelectedTables.
        /// </summary>
        private static SoundDisplaySettings MapDisplay(ScreenSettingsRequest screen)
        {
            return new SoundDisplaySettings
            {
                Code = screen.DisplayId,
                OrderTypes = CopyList(screen.OrderTypes),
                OrderTypeFilter = CopyList(screen.OrderTypeFilter),
                ShowOrderSources = CopyList(screen.ShowOrderSources),
                TableFilterMode = NormalizeTableMode(
                    screen.TableFilterMode,
                    screen.SelectedTables),
                SelectedTables = CopyList(screen.SelectedTables),
                TerminalGroups = NormalizeTerminalGroups(screen.TerminalGroups),
                Areas = MapAreas(screen.ControlAreas),
                ExternalOrderNumberSources = CopyExternalNumberSources(screen.ExternalOrderNumberSources)
            };
        }

        /// <summary>
        /// A null list gives an empty result, and areas without at least one status in their filter
        /// are dropped.
        /// </summary>
        private static List<SoundAreaSettings> MapAreas(
            List<ControlAreaFilterRequest> controlAreas)
        {
            var result = new List<SoundAreaSettings>();
            if (controlAreas == null)
            {
                return result;
            }

            foreach (ControlAreaFilterRequest area in controlAreas)
            {
                OrderStatusFilter filter = area?.Filter;
                if (filter?.Statuses == null || filter.Statuses.Count == 0)
                {
                    continue;
                }

                result.Add(new SoundAreaSettings
                {
                    OrderTypes = CopyList(filter.OrderTypes),
                    DisplayOrderSources = filter.DisplayOrderSources,
                    SelectOrderSources = CopyList(filter.SelectOrderSources)
                });
            }

            return result;
        }

        /// <summary>
        /// A null list becomes just AllSources, while an empty list stays empty; otherwise entries
        /// are copied and deduplicated by Id and Name.
        /// </summary>
        private static List<ExternalNumberSourceSetting> CopyExternalNumberSources(
            List<ExternalNumberSourceSetting> sources)
        {
            if (sources == null)
            {
                return new List<ExternalNumberSourceSetting> { AllSources };
            }

            var result = new List<ExternalNumberSourceSetting>();
            foreach (ExternalNumberSourceSetting source in sources)
            {
                if (source == null || ContainsSource(result, source))
                {
                    continue;
                }

                result.Add(new ExternalNumberSourceSetting
                {
                    Id = source.Id,
                    Name = source.Name
                });
            }

            return result;
        }

        /// <summary>
        /// Entries are trimmed and parsed as GUIDs in any format Guid.TryParse accepts, unparsable
        /// ones are skipped, and duplicates collapse to one lowercase hyphenated form. An empty
        /// GUID anywhere returns an empty list at once, discarding the groups already collected.
        /// </summary>
        private static List<string> NormalizeTerminalGroups(List<string> values)
        {
            var result = new List<string>();
            if (values == null)
            {
                return result;
            }

            foreach (string value in values)
            {
                Guid id;
                if (!Guid.TryParse((value ?? string.Empty).Trim(), out id))
                {
                    continue;
                }

                if (id == Guid.Empty)
                {
                    return new List<string>();
                }

                string normalized = id.ToString("D").ToLowerInvariant();
                if (!result.Contains(normalized))
                {
                    result.Add(normalized);
                }
            }

            return result;
        }

        /// <summary>
        /// A null list becomes an empty one, so mapped displays never hold null lists.
        /// </summary>
        private static List<string> CopyList(List<string> values)
        {
            return values == null ? new List<string>() : new List<string>(values);
        }

        /// <summary>
        /// With no selected tables the mode is "notUse" whatever it says; otherwise it is matched
        /// after trimming and ignoring case, so " HideTables " gives "hideTables" and an unknown
        /// mode gives "notUse".
        /// </summary>
        private static string NormalizeTableMode(string mode, List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return "notUse";
            }

            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "showtables":
                    return "showTables";
                case "hidetables":
                    return "hideTables";
                default:
                    return "notUse";
            }
        }
    }
}
