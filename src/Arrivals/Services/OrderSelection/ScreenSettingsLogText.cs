/*
 * Formats one log line for saved screen settings: counts of areas and popups with the change from
 * the previous settings, filter counts and modes, the external number sources and a short entry
 * per area and popup. current must not be null; previous may be.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
	static class ScreenSettingsLogText
	{
		public static string SettingsChanged(ScreenSettingsRequest previous, ScreenSettingsRequest current)
		{
			var changes = new List<string>
			{
				Count("areas", previous?.Areas?.Count, current.Areas?.Count ?? 0),
				Count("popups", previous?.Popups?.Count, current.Popups?.Count ?? 0),
				"terminalGroups " + (current.TerminalGroups?.Count ?? 0),
				"orderTypeFilter " + (current.OrderTypeFilter?.Count ?? 0),
				"queues " + (current.Queues?.TypeCodes?.Count > 0 ? "on" : "off"),
				"display types=" + Mode(current.OrderTypes) + " sources=" + Mode(current.Sources) + " tables=" + Mode(current.Tables),
				"externalNumber " + ExternalNumber(current.ExternalOrderNumberSources)
			};
			return "[screen] display=" + current.DisplayId + " settings changed: " + string.Join(", ", changes)
				+ "; areas: " + Elements(current.Areas)
				+ "; popups: " + Elements(current.Popups);
		}

		private static string Count(string name, int? previous, int current)
		{
			// Previous 2 and current 3 give "areas 2 -> 3"; an unknown or equal previous gives
			// just "areas 3".
			return previous.HasValue && previous != current ? name + " " + previous + " -> " + current : name + " " + current;
		}

		private static string Mode(ValueFilter filter)
		{
			// A missing filter logs "-", otherwise the lowercased mode name.
			return filter == null ? "-" : filter.Mode.ToString().ToLowerInvariant();
		}

		private static string ExternalNumber(List<ExternalNumberSourceSetting> sources)
		{
			// A null list, or any source with Id -3, logs "all"; otherwise names are listed,
			// falling back to the Id, and "-" is logged when none remain.
			if (sources == null || sources.Any(source => source != null && source.Id == -3)) return "all";
			var names = (sources ?? new List<ExternalNumberSourceSetting>())
				.Where(source => source != null)
				.Select(source => source.Name ?? source.Id?.ToString())
				.ToList();
			return names.Count == 0 ? "-" : LogText.List(names);
		}

		private static string Elements(List<ElementFilter> elements)
		{
			List<string> formatted = (elements ?? new List<ElementFilter>())
				.Where(element => element != null)
				.Select(element => LogText.ShortId(element.Uuid) + "(screen " + element.ScreenIndex + " "
					+ element.StatusType.ToString().ToLowerInvariant() + " " + LogText.List(element.Statuses) + ")")
				.ToList();
			return formatted.Count == 0 ? "none" : string.Join(" ", formatted);
		}
	}
}
