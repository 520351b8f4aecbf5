/*
 * Turns one kitchen item processing status into two views: a KitchenStatuses value and a readiness
 * string from the constants below. Both methods are pure static switches that take the same two
 * flags, and in both the flags change the result only for Cooking and CookingCompleted.
 */
using System.Diagnostics.CodeAnalysis;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// Maps kitchen item processing status to UI slider status and readiness status.
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	static class KitchenStatusMapper
	{
		public const string ReadinessWaiting = "Waiting";
		public const string ReadinessCooking = "Cooking";
		public const string ReadinessReady = "Ready";
		public const string ReadinessIssuing = "Issuing";
		public const string ReadinessServed = "Served";
		
		public static KitchenStatuses MapItemStatus(KitchenOrderItemProcessingStatus status, bool packedStatusOnCookingEnabled, bool cookingCompleted)
		{
			switch (status)
			{
				case KitchenOrderItemProcessingStatus.Waiting:
					return KitchenStatuses.Idle;
				
				case KitchenOrderItemProcessingStatus.CopyingToPrinters:
					return KitchenStatuses.Processing1;
					
				case KitchenOrderItemProcessingStatus.SentToPrinter:
					return KitchenStatuses.Processing2;
					
				case KitchenOrderItemProcessingStatus.Printed:
					return KitchenStatuses.Processing3;
					
				case KitchenOrderItemProcessingStatus.Cooking:
					// With the packed-status flag on, a Cooking item whose cookingCompleted is
					// true is already reported as Processed. With the flag off, cookingCompleted
					// is ignored and the item stays Processing4.
					if (packedStatusOnCookingEnabled && cookingCompleted)
					{
						return KitchenStatuses.Processed;
					}
						
					return KitchenStatuses.Processing4;
					
				case KitchenOrderItemProcessingStatus.CookingCompleted:
					// With the flag off, CookingCompleted is Processed. With it on, Processed is
					// taken by completed Cooking items, so CookingCompleted moves one step further
					// to Packed.
					if (!packedStatusOnCookingEnabled)
					{
						return KitchenStatuses.Processed;
					}
						
					return KitchenStatuses.Packed;
					
				case KitchenOrderItemProcessingStatus.Served:
					return KitchenStatuses.Served;

				default:
					// Any status not listed above, including ones added to the enum later, falls
					// back to Added rather than throwing.
					return KitchenStatuses.Added;
			}
		}

		/// <summary>
		/// Run readiness status: Waiting/Cooking/Ready/Issuing/Served.
		/// </summary>
		public static string MapReadinessStatus(KitchenOrderItemProcessingStatus status, bool packedStatusOnCookingEnabled, bool cookingCompleted)
		{
			switch (status)
			{
				case KitchenOrderItemProcessingStatus.Served:
					return ReadinessServed;

				case KitchenOrderItemProcessingStatus.CookingCompleted:
					// Example: CookingCompleted with the flag on gives "Issuing" and with it off
					// gives "Ready", in step with Packed and Processed above.
					return packedStatusOnCookingEnabled ? ReadinessIssuing : ReadinessReady;

				case KitchenOrderItemProcessingStatus.Cooking:
					if (!packedStatusOnCookingEnabled) return ReadinessCooking;
					// A completed Cooking item with the flag on reads "Ready", matching its
					// Processed slider status.
					return cookingCompleted ? ReadinessReady : ReadinessCooking;

				// All printer stages count as cooking for readiness, while MapItemStatus gives
				// each a separate Processing step.
				case KitchenOrderItemProcessingStatus.CopyingToPrinters:
				case KitchenOrderItemProcessingStatus.SentToPrinter:
				case KitchenOrderItemProcessingStatus.Printed:
					return ReadinessCooking;

				case KitchenOrderItemProcessingStatus.Waiting:
					return ReadinessWaiting;

				default:
					// прочие статусы — без статуса готовности
					return null;
			}
		}
	}
}
