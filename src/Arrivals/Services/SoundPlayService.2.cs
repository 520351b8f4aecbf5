/*
 * Turns a sound file path into a play command for the customer monitors. Play checks that the file
 * exists, registers it to get a content-hash id, and builds the matching api/sound URL. It then
 * broadcasts PlaySound with the id, display code and URL to every context in the static hub
 * registry. It returns false when the path is empty, the file is missing or registration throws.
 */
using Microsoft.AspNetCore.SignalR;
using Brarovo.Front.Api.Arrivals.Hubs;
using Brarovo.Front.Api.Arrivals.Hubs.Interfaces;
using System;
using System.IO;

namespace Brarovo.Front.Api.Arrivals.Services {
    /// <summary>Отправляет мониторам по SignalR команды на воспроизведение звуковых оповещений.</summary>
    public class SoundPlayService {
        private readonly IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > customerScreenHubContext;
        private readonly SoundFileRegistry soundFileRegistry;

        public SoundPlayService( IHubContext< ArrivalsScreenHub, IArrivalsScreenHubClient > customerScreenHubContext,
                                 SoundFileRegistry soundFileRegistry ) {
            this.customerScreenHubContext = customerScreenHubContext;
            this.soundFileRegistry = soundFileRegistry;
        }

        /// <summary>Публикует команду на воспроизведение звука всем подключенным мониторам.</summary>
        public bool Play( string soundFilePath, string displayCode ) {
            if( string.IsNullOrEmpty( soundFilePath ) ) {
                PluginContext.Log.Warn( "SoundPlayService.Play: path is empty" );
                return false;
            }
            if( !File.Exists( soundFilePath ) ) {
                PluginContext.Log.Warn( "SoundPlayService.Play: file not found " + soundFilePath );
                return false;
            }

            PluginContext.Log.Info( $"SoundPlayService.Play: start, file={soundFilePath}, displayCode={displayCode ?? string.Empty}, fileSize={new FileInfo( soundFilePath ).Length}" );
            try {
                var audioId = soundFileRegistry.Register( soundFilePath );
                // This path matches the sound controller's api/sound/{id} route, so clients fetch
                // the bytes from this same server.
                var url = "/api/sound/" + audioId;
                PluginContext.Log.Info( $"SoundPlayService.Play: registered audioId={audioId}, url={url}, file={soundFilePath}, displayCode={displayCode ?? string.Empty}" );

                // Per-context send failures are logged inside Broadcast and not rethrown, so
                // returning true means the command was handed to the hub contexts, not that any
                // monitor played it.
                CustomerScreenHubRegistry.Broadcast( clients => clients.PlaySound( audioId, displayCode, url ) );
                PluginContext.Log.Info( $"SoundPlayService.Play: sent command {audioId} ({soundFilePath}) to all monitors (displayCode={displayCode})" );
                return true;
            }
            catch( Exception ex ) {
                PluginContext.Log.Error( $"Unable to send sound {soundFilePath}: {ex}" );
                return false;
            }
        }
    }
}
