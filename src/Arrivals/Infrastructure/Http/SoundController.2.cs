/*
 * Serves registered sound files over HTTP by the id the sound registry handed out, and takes
 * playback confirmations. Play looks the id up in the registry, which yields a path only while
 * that file still exists, then streams it with a content type picked from its extension. Ack only
 * logs the reported outcome and answers 204.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Brarovo.Front.Api.Arrivals.Services;
using System;
using System.IO;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http {
    /// <summary>Отдает файл звука по id из SoundFileRegistry. Клиент тянет файл по этому URL и играет локально на своей машине.</summary>
    [Route( "api/sound" )]
    public class SoundController : ControllerBase {
        private readonly SoundFileRegistry soundFileRegistry;

        public SoundController( SoundFileRegistry soundFileRegistry ) {
            this.soundFileRegistry = soundFileRegistry;
        }

        /// <summary>Отдать файл звука по id. Id должен совпадать с выданным при регистрации файла в SoundFileRegistry.</summary>
        [HttpGet( "{id}" )]
        public IActionResult Play( string id ) {
            // The empty check comes first because the registry's concurrent dictionary throws on a
            // null key; unknown ids and files deleted since registration both end in 404.
            if( string.IsNullOrEmpty( id ) || !soundFileRegistry.TryGetExistingPath( id, out var soundFile ) ) {
                PluginContext.Log.Warn( "SoundController.Play: sound not found, id=" + id );
                return NotFound();
            }

            PluginContext.Log.Info( "SoundController.Play: serving sound id=" + id + ", path=" + soundFile );
            // One hour of caching, the same span the registry keeps an entry before pruning it.
            Response.Headers[ "Cache-Control" ] = "public, max-age=3600";
            // The share flags let other code rewrite or delete the file while it is being
            // streamed; the file result disposes the stream after sending.
            var stream = new FileStream( soundFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete );
            return File( stream, ResolveContentType( soundFile ) );
        }

        /// <summary>Подтверждение воспроизведения звука монитором.</summary>
        [HttpGet( "ack" )]
        public IActionResult Ack( string audioId, string displayCode, bool ok, string error ) {
            if( ok ) {
                PluginContext.Log.Info( "[Sound] played: audioId=" + audioId + ", displayCode=" + displayCode );
            }
            else {
                PluginContext.Log.Warn( "[Sound] not played: audioId=" + audioId + ", displayCode=" + displayCode + ", error=" + error );
            }
            return NoContent();
        }

        /// <summary>
        /// Only .wav maps to audio/wav; .mp3 and every other extension, including none, are sent as
        /// audio/mpeg.
        /// </summary>
        private static string ResolveContentType( string filePath ) {
            var ext = Path.GetExtension( filePath );
            if( string.Equals( ext, ".wav", StringComparison.OrdinalIgnoreCase ) ) return "audio/wav";
            if( string.Equals( ext, ".mp3", StringComparison.OrdinalIgnoreCase ) ) return "audio/mpeg";
            return "audio/mpeg"; // default MP3; WAV supported explicitly
        }
    }
}
