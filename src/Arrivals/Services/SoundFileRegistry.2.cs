/*
 * Maps a content hash of a sound file to its full path so the file can be fetched by id. Register
 * hashes the file, stores or refreshes the entry with the current time, then prunes entries older
 * than an hour. TryGetExistingPath returns a path only while that file still exists, removing the
 * entry otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.Arrivals.Services {
    /// <summary>
    /// Временное хранилище путей к файлам звука по стабильному id.
    /// id вычисляется как SHA256 содержимого файла.
    /// </summary>
    public class SoundFileRegistry {
        private static readonly TimeSpan EntryTtl = TimeSpan.FromHours( 1 );
        private readonly ConcurrentDictionary< string, RegistryEntry > entries = new ConcurrentDictionary< string, RegistryEntry >();

        /// <summary>Регистрирует файл и возвращает стабильный id (SHA256 содержимого). Одинаковый файл получает одинаковый id.</summary>
        public string Register( string filePath ) {
            var fullPath = Path.GetFullPath( filePath );
            var id = ComputeFileHash( fullPath );
            // Two paths with the same bytes share one id, and the later registration's path
            // replaces the earlier one.
            entries[ id ] = new RegistryEntry {
                Path = fullPath,
                AddedUtc = DateTime.UtcNow
            };
            PruneExpired();
            return id;
        }

        public bool TryGetExistingPath( string id, out string filePath ) {
            filePath = null;
            // Expiry is not checked here; old entries disappear only when a later Register prunes
            // them.
            if( !entries.TryGetValue( id, out RegistryEntry entry ) ) {
                return false;
            }
            if( File.Exists( entry.Path ) ) {
                filePath = entry.Path;
                return true;
            }
            entries.TryRemove( id, out _ );
            return false;
        }

        private void PruneExpired() {
            var threshold = DateTime.UtcNow - EntryTtl;
            foreach( var kvp in entries ) {
                if( kvp.Value.AddedUtc < threshold ) {
                    entries.TryRemove( kvp.Key, out _ );
                }
            }
        }

        private static string ComputeFileHash( string fullPath ) {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead( fullPath );
            var hash = sha256.ComputeHash( stream );
            var sb = new StringBuilder( hash.Length * 2 );
            foreach( var b in hash ) {
                // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 digest gives
                // a 64-character id.
                sb.Append( b.ToString( "x2" ) );
            }
            return sb.ToString();
        }

        private sealed class RegistryEntry {
            public string Path;
            public DateTime AddedUtc;
        }
    }
}
