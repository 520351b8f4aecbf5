/*
 * Serves registered sound files under api/sound and records playback reports. Play maps an id to a
 * path through the sound registry and streams the file with no-cache and, where the cache policy
 * yields validators, conditional-request support, choosing the content type from the extension.
 * Ack only logs whether a display played a sound.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    [Route("api/sound")]
    public class SoundController : ControllerBase
    {
        private readonly SoundFileRegistry soundFileRegistry;

        public SoundController(SoundFileRegistry soundFileRegistry)
        {
            this.soundFileRegistry = soundFileRegistry;
        }

        /// <summary>
        /// Route matching prefers the literal "ack" segment, so api/sound/ack reaches Ack rather
        /// than Play with id "ack".
        /// </summary>
        [HttpGet("{id}")]
        public IActionResult Play(string id)
        {
            // An empty id, or one the registry does not resolve to a path, gives 404.
            if (string.IsNullOrEmpty(id) || !soundFileRegistry.TryGetExistingPath(id, out var filePath))
            {
                PluginContext.Log.Warn("SoundController.Play: sound not found, id=" + id);
                return NotFound();
            }

            PluginContext.Log.Info("SoundController.Play: serving sound id=" + id + ", path=" + filePath);

            // Do not cache audio — playback must always fetch fresh bytes.
            Response.Headers["Cache-Control"] = "no-cache";
            // Open with read-sharing so multiple concurrent /api/sound/{id} fetches (different displays)
            // don't intermittently fail with an IOException on Windows when reading from the same file.
            var fileStream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The File result disposes the stream once the response is written.
            if (ClientCachePolicy.TryGetFileValidators(fileStream, out var lastModified, out var etag))
                return File(fileStream, ResolveContentType(filePath), lastModified, ClientCachePolicy.ToHeader(etag));
            return File(fileStream, ResolveContentType(filePath));
        }

        [HttpGet("ack")]
        public IActionResult Ack(string audioId, string displayCode, bool ok, string error)
        {
            if (ok)
                PluginContext.Log.Info($"[Sound] played: audioId={audioId}, displayCode={displayCode}");
            else
                PluginContext.Log.Warn($"[Sound] not played: audioId={audioId}, displayCode={displayCode}, error={error}");

            // Always 204, whether or not playback succeeded.
            return NoContent();
        }

        /// <summary>
        /// Only .wav, in any case, gets audio/wav; .mp3 and every other extension, e.g. .ogg, are
        /// sent as audio/mpeg.
        /// </summary>
        private static string ResolveContentType(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            if (string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase))
                return "audio/wav";
            if (string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase))
                return "audio/mpeg";
            return "audio/mpeg";
        }
    }
}
