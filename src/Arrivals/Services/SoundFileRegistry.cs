using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// In-memory registry for animation sound files.
	/// Monitors download sounds by an opaque content-hash id — never by local disk path.
	/// Entries expire after <see cref="EntryTtl"/> to avoid polluting memory with old calls.
	/// </summary>
	public class SoundFileRegistry
	{
		/// <summary>
		/// Re-registering the same bytes replaces the entry, so the TTL counts from the latest
		/// registration.
		/// </summary>
		private static readonly TimeSpan EntryTtl = TimeSpan.FromHours(1);

		private sealed class RegistryEntry
		{
			public string Path;
			public DateTime AddedUtc;
		}

		private readonly ConcurrentDictionary<string, RegistryEntry> entries = new ConcurrentDictionary<string, RegistryEntry>();

		/// <summary>
		/// Registers a file and returns its id (<c>SHA256(content)</c> lowercase hex).
		/// Idempotent for the same bytes. Entries older than TTL are pruned on each call.
		/// </summary>
		public string Register(string filePath)
		{
			// The full path is stored so later lookups do not depend on the current directory.
			string fullPath = Path.GetFullPath(filePath);
			string id = ComputeFileHash(fullPath);
			// The same content from another path overwrites the entry, so the id maps to the
			// latest path.
			entries[id] = new RegistryEntry
			{
				Path = fullPath,
				AddedUtc = DateTime.UtcNow
			};
			// Pruning happens only here. TryGetExistingPath does not check the TTL.
			PruneExpired();
			return id;
		}

		/// <summary>
		/// Returns the disk path for a known id if the file still exists.
		/// Entries whose file is missing are removed and <c>false</c> is returned.
		/// </summary>
		public bool TryGetExistingPath(string id, out string filePath)
		{
			filePath = null;
			if (!entries.TryGetValue(id, out RegistryEntry entry))
			{
				return false;
			}
			if (File.Exists(entry.Path))
			{
				filePath = entry.Path;
				return true;
			}
			entries.TryRemove(id, out _);
			return false;
		}

		private void PruneExpired()
		{
			DateTime threshold = DateTime.UtcNow - EntryTtl;
			foreach (var kv in entries)
			{
				if (kv.Value.AddedUtc < threshold)
				{
					entries.TryRemove(kv.Key, out _);
				}
			}
		}

		/// <summary>
		/// The whole file is read each call, and a missing file throws. 32 hash bytes make 64 hex
		/// characters.
		/// </summary>
		private static string ComputeFileHash(string fullPath)
		{
			using (SHA256 sha = SHA256.Create())
			using (var stream = File.OpenRead(fullPath))
			{
				byte[] hash = sha.ComputeHash(stream);
				var sb = new StringBuilder(hash.Length * 2);
				foreach (byte b in hash)
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}
	}
}
