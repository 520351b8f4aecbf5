/*
 * Chooses Cache-Control values for static UI files and builds validators for streamed files.
 * GetStaticFileCacheControl sorts a file name into three tiers. TryGetFileValidators reads a
 * stream's file on disk to produce a Last-Modified date and an ETag from CreateEntityTag, which
 * ToHeader wraps for the response.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Net.Http.Headers;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public static class ClientCachePolicy
    {
        public const string NoStore = "no-cache, no-store, must-revalidate";
        public const string Revalidate = "no-cache";

        private static readonly Regex HashedFileName = new Regex(
            @"\.[0-9a-f]{16,}\.[a-z0-9]+$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string GetStaticFileCacheControl(string fileName)
        {
            var name = Path.GetFileName(fileName ?? string.Empty);

            // index.html and names starting with ngsw get no-store, so the browser fetches them
            // fresh each time.
            if (string.Equals(name, "index.html", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("ngsw", StringComparison.OrdinalIgnoreCase))
            {
                return NoStore;
            }

            // A name like main.3f2a9c1b4d5e6f70.js has 16 or more hex digits before its extension;
            // null means no header is set here.
            if (HashedFileName.IsMatch(name))
            {
                return null;
            }

            // Everything else, e.g. logo.png, may be cached but must be revalidated.
            return Revalidate;
        }

        public static string CreateEntityTag(long length, DateTime lastWriteTimeUtc)
        {
            // Length and write-time ticks in hex form a quoted tag, so a 255-byte file gives "ff-"
            // followed by its ticks; a change in size or write time changes the tag.
            return "\""
                + length.ToString("x", CultureInfo.InvariantCulture)
                + "-"
                + lastWriteTimeUtc.Ticks.ToString("x", CultureInfo.InvariantCulture)
                + "\"";
        }

        public static EntityTagHeaderValue ToHeader(string entityTag)
        {
            return new EntityTagHeaderValue(entityTag);
        }

        public static bool TryGetFileValidators(
            FileStream stream,
            out DateTimeOffset lastModified,
            out string entityTag)
        {
            lastModified = default;
            entityTag = null;

            if (stream == null || string.IsNullOrEmpty(stream.Name))
            {
                return false;
            }

            try
            {
                var fileInfo = new FileInfo(stream.Name);
                if (!fileInfo.Exists)
                {
                    return false;
                }

                var lastWriteUtc = fileInfo.LastWriteTimeUtc;
                // Sub-second ticks are cut because HTTP dates carry whole seconds, which keeps
                // If-Modified-Since comparisons exact; the ETag still uses full ticks.
                lastModified = new DateTimeOffset(
                    lastWriteUtc.AddTicks(-(lastWriteUtc.Ticks % TimeSpan.TicksPerSecond)),
                    TimeSpan.Zero);

                entityTag = CreateEntityTag(fileInfo.Length, lastWriteUtc);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
