/*
 * The DigitalVoice player settings that SoundSettingsProvider builds and the PlaySoundSettings
 * external operation returns as JSON.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
    public class SoundSettings
    {
        public int SchemaVersion { get; set; }
        /// <summary>
        /// Displays, ExternalOrderNumberSources and OrderNumberSources start as empty lists, so a
        /// SoundSettings built without them serialises [] rather than null. The lists of
        /// SoundDisplaySettings and SoundAreaSettings have no such default and stay null until set.
        /// </summary>
        public List<SoundDisplaySettings> Displays { get; set; } = new List<SoundDisplaySettings>();
        public List<ExternalNumberSourceSetting> ExternalOrderNumberSources { get; set; } = new List<ExternalNumberSourceSetting>();
        public bool HideExternalNumbers { get; set; }
        public List<SoundOrderNumberSource> OrderNumberSources { get; set; } = new List<SoundOrderNumberSource>();
    }

    public class SoundDisplaySettings
    {
        public string Code { get; set; }
        public List<string> OrderTypes { get; set; }
        public List<string> OrderTypeFilter { get; set; }
        public List<string> ShowOrderSources { get; set; }
        public string TableFilterMode { get; set; }
        public List<string> SelectedTables { get; set; }
        public List<string> TerminalGroups { get; set; }
        public List<SoundAreaSettings> Areas { get; set; }
        public List<ExternalNumberSourceSetting> ExternalOrderNumberSources { get; set; }
    }

    public class SoundAreaSettings
    {
        public List<string> OrderTypes { get; set; }
        public string DisplayOrderSources { get; set; }
        public List<string> SelectOrderSources { get; set; }
    }

    /// <summary>
    /// An entry of the "orders" list of the terminal settings data, passed on as it stands.
    /// </summary>
    public class SoundOrderNumberSource
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class TerminalDisplaySettingsFailure
    {
        public string DisplayKey { get; set; }
        public string Reason { get; set; }
    }

    public class TerminalDisplaySettings
    {
        /// <summary>
        /// Both lists are get-only and created with the object, so Build fills them in place and a
        /// caller never finds them null.
        /// </summary>
        public List<ScreenSettingsRequest> Displays { get; } = new List<ScreenSettingsRequest>();
        public List<TerminalDisplaySettingsFailure> Failures { get; } = new List<TerminalDisplaySettingsFailure>();
    }

    /// <summary>
    /// Reads the displays of the terminal settings data ("displays": key → display settings).
    /// A display of another terminal group is left out; one that can't be read is a failure.
    /// </summary>
    public static class TerminalDisplaySettingsBuilder
    {
        public static TerminalDisplaySettings Build(Newtonsoft.Json.Linq.JToken data, Guid? terminalGroupId)
        {
            var result = new TerminalDisplaySettings();
            // When data is null, or its "displays" is missing or not an object, the result has
            // neither displays nor failures.
            if (!(data?["displays"] is Newtonsoft.Json.Linq.JObject displays))
                return result;
            foreach (var display in displays.Properties())
            {
                // Each display is read in its own try, so one unreadable display is recorded with
                // its key while the rest are still read.
                try
                {
                    var settings = display.Value.ToObject<ScreenSettingsRequest>();
                    // A display without its own DisplayId takes its key under "displays". For
                    // example, "hall": {...} gives DisplayId "hall". A display whose value is JSON
                    // null converts to a null settings object, so this line throws and the display
                    // becomes a failure.
                    settings.DisplayId = settings.DisplayId ?? display.Name;
                    // A display is kept when no terminal group is given, when it lists no groups,
                    // or when it lists this group. With groups [A, B] and terminal group C, it is
                    // dropped silently, not recorded as a failure.
                    if (terminalGroupId == null || settings.TerminalGroups == null || settings.TerminalGroups.Count == 0 || settings.TerminalGroups.Contains(terminalGroupId.Value))
                        result.Displays.Add(settings);
                }
                catch (Exception e)
                {
                    // Reason holds only the exception message, such as a conversion error from
                    // ToObject.
                    result.Failures.Add(new TerminalDisplaySettingsFailure { DisplayKey = display.Name, Reason = e.Message });
                }
            }
            return result;
        }
    }
}
