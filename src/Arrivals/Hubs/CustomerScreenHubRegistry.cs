/*
 * Keeps a process-wide list of arrivals hub contexts so server code outside a hub can send to
 * every connected client. Register adds a context once. Both broadcast methods send to All clients
 * of each registered context, and they catch and log a failure per context so the remaining
 * contexts still receive the message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;

namespace Brarovo.Front.Api.Arrivals.Hubs
{
    /// <summary>
    /// Server-side broadcast to <see cref="ArrivalsScreenHub"/> clients (e.g. license notification to all UIs).
    /// </summary>
    public static class CustomerScreenHubRegistry
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Guarded by Sync and read only through Snapshot.
        /// </summary>
        private static readonly List<IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient>> Contexts
            = new List<IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient>>();

        public static void Register(IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient> context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            lock (Sync)
            {
                // Registering the same context again leaves a single entry, so each context is
                // sent to once per broadcast.
                if (!Contexts.Contains(context))
                    Contexts.Add(context);
            }
        }

        public static void Broadcast(Action<IArrivalsScreenHubClient> send)
        {
            if (send == null)
                throw new ArgumentNullException(nameof(send));
            foreach (var ctx in Snapshot())
            {
                try
                {
                    send(ctx.Clients.All);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"CustomerScreenHubRegistry.Broadcast failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Contexts are awaited one after another, so a slow send delays the next context.
        /// </summary>
        public static async Task BroadcastAsync(Func<IArrivalsScreenHubClient, Task> send)
        {
            if (send == null)
                throw new ArgumentNullException(nameof(send));
            foreach (var ctx in Snapshot())
            {
                try
                {
                    await send(ctx.Clients.All).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"CustomerScreenHubRegistry.BroadcastAsync failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies the list under the lock, so broadcasts iterate without holding it and a Register
        /// during a broadcast cannot break the enumeration.
        /// </summary>
        private static List<IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient>> Snapshot()
        {
            lock (Sync)
            {
                return new List<IHubContext<ArrivalsScreenHub, IArrivalsScreenHubClient>>(Contexts);
            }
        }
    }
}
