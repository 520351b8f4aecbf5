/*
 * Keeps a process-wide list of SignalR hub contexts for the arrivals screen hub and sends one
 * message to all clients of each context. Register adds a context once. Broadcast and
 * BroadcastAsync copy the list under a lock, then call the given sender for each context's
 * Clients.All outside that lock, so a slow send never holds up Register. A failure on one context
 * is logged as a warning and the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;

namespace Brarovo.Front.Api.Arrivals.Hubs {
    public static class CustomerScreenHubRegistry {
        private static readonly object Sync = new object();
        /// <summary>
        /// Shared by every caller in the process; each read and write goes through Sync.
        /// </summary>
        private static readonly List< IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > > Contexts =
            new List< IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > >();

        public static void Register( IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > context ) {
            if( context == null ) {
                throw new ArgumentNullException( nameof( context ) );
            }

            lock( Sync ) {
                // Contains uses the context's equality, so registering the same context again
                // still leaves one entry and clients get each message once per context.
                if( !Contexts.Contains( context ) ) {
                    Contexts.Add( context );
                }
            }
        }

        public static void Broadcast( Action< IArrivalsScreenHubClient > send ) {
            if( send == null ) {
                throw new ArgumentNullException( nameof( send ) );
            }

            foreach( var context in Snapshot() ) {
                try {
                    // Nothing that send starts is awaited here; only exceptions thrown while send
                    // itself runs reach the catch.
                    send( context.Clients.All );
                }
                catch( Exception ex ) {
                    PluginContext.Log.Warn( "CustomerScreenHubRegistry.Broadcast failed: " + ex.Message );
                }
            }
        }

        public static async Task BroadcastAsync( Func< IArrivalsScreenHubClient, Task > send ) {
            if( send == null ) {
                throw new ArgumentNullException( nameof( send ) );
            }

            foreach( var context in Snapshot() ) {
                try {
                    // Contexts are sent to one after another, each awaited before the next starts,
                    // and a failed await is logged without stopping the loop.
                    await send( context.Clients.All ).ConfigureAwait( false );
                }
                catch( Exception ex ) {
                    PluginContext.Log.Warn( "CustomerScreenHubRegistry.BroadcastAsync failed: " + ex.Message );
                }
            }
        }

        private static List< IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > > Snapshot() {
            lock( Sync ) {
                return new List< IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > >( Contexts );
            }
        }
    }
}
