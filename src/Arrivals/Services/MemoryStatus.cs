using System;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// Memory of the machine, as the runtime sees it.
	/// </summary>
	internal sealed class MemoryStatus
	{
		private MemoryStatus(ulong totalPhys)
		{
			TotalPhys = totalPhys;
		}

		/// <summary>Installed physical memory in bytes.</summary>
		public ulong TotalPhys { get; }

		public static MemoryStatus CreateInstance()
		{
			return new MemoryStatus((ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
		}
	}
}
