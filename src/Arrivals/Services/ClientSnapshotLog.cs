/*
 * Decides whether to log a display's client snapshot. Write normalises the visible order keys into
 * one sorted string, and RememberSnapshot compares it, under a lock, with the last string kept for
 * that display. A line is logged when that string changed or when the caller reports a filter
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Writes an INFO <c>[screen-settings] Client snapshot</c> line when the set of orders
    /// visible on a display changes or its filter changes.
    /// </summary>
    public sealed class ClientSnapshotLog
    {
        /// <summary>
        /// One shared instance, so the remembered snapshots cover all callers.
        /// </summary>
        public static ClientSnapshotLog Instance { get; } = new ClientSnapshotLog();

        private readonly object sync = new object();
        private readonly Dictionary<string, string> lastSnapshotByDisplay =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public void Write(
            string displayId,
            IEnumerable<string> visibleOrderKeys,
            int appeared,
            int gone,
            bool filterChanged)
        {
            // Blank keys are dropped and the rest are trimmed, deduplicated and sorted ordinally,
            // so ' B', 'A', 'B' gives the same snapshot as 'A', 'B'.
            var visible = (visibleOrderKeys ?? Enumerable.Empty<string>())
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => key.Trim())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();

            var requested = filterChanged;
            // An empty set is not remembered: it logs only on a filter change, and the previous
            // snapshot stays, so a later return to that same set logs nothing.
            if (visible.Count > 0)
            {
                requested |= RememberSnapshot(displayId ?? string.Empty, string.Join("\n", visible));
            }

            if (requested)
            {
                PluginContext.Log.Info(
                    $"[screen-settings] Client snapshot display='{displayId}': visible={visible.Count}, " +
                    $"appeared={appeared}, gone={gone}, filterChanged={filterChanged}");
            }
        }

        private bool RememberSnapshot(string displayId, string snapshot)
        {
            lock (sync)
            {
                var changed = !lastSnapshotByDisplay.TryGetValue(displayId, out var previous) ||
                              previous != snapshot;
                lastSnapshotByDisplay[displayId] = snapshot;
                return changed;
            }
        }
    }
}
