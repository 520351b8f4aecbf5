/*
 * Translates a single kitchen item processing status into either a KitchenStatuses value or a
 * readiness label. In both mappings, the packed-on-cooking flag and the cooking-completed flag
 * affect only Processing4 and Processed; every other status maps directly.
 */
using Brarovo.Front.Api.Data.Kitchen;
using KitchenStatus = global::KitchenStatuses;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Converts iikoFront kitchen item enum (KitchenOrderItemProcessingStatus) into the plugin-specific values.
    ///
    /// Two different mappings are used:
    /// - MapItemStatus       - into the plugin's KitchenStatuses enum
    /// - MapReadinessStatus  - into a readiness label (Waiting, Cooking, Ready, Issuing, Served)
    /// </summary>
    internal static class KitchenStatusMapper
    {
        public const string ReadinessWaiting = "Waiting";
        public const string ReadinessCooking = "Cooking";
        public const string ReadinessReady = "Ready";
        public const string ReadinessIssuing = "Issuing";
        public const string ReadinessServed = "Served";

        /// <summary>
        /// Processing4 becomes Processed only when both flags are true, and Processed becomes
        /// Packed whenever packing is enabled. Values not listed fall back to Added.
        /// </summary>
        public static KitchenStatus MapItemStatus(
            KitchenOrderItemProcessingStatus status,
            bool packedStatusOnCookingEnabled,
            bool cookingCompleted)
        {
            switch (status)
            {
                case KitchenOrderItemProcessingStatus.Idle:
                    return KitchenStatus.Idle;
                case KitchenOrderItemProcessingStatus.Processing1:
                    return KitchenStatus.Processing1;
                case KitchenOrderItemProcessingStatus.Processing2:
                    return KitchenStatus.Processing2;
                case KitchenOrderItemProcessingStatus.Processing3:
                    return KitchenStatus.Processing3;
                case KitchenOrderItemProcessingStatus.Processing4:
                    return packedStatusOnCookingEnabled && cookingCompleted
                        ? KitchenStatus.Processed
                        : KitchenStatus.Processing4;
                case KitchenOrderItemProcessingStatus.Processed:
                    return packedStatusOnCookingEnabled
                        ? KitchenStatus.Packed
                        : KitchenStatus.Processed;
                case KitchenOrderItemProcessingStatus.Served:
                    return KitchenStatus.Served;
                default:
                    return KitchenStatus.Added;
            }
        }

        /// <summary>
        /// Processing4 is Ready only with packing enabled and cooking completed, and otherwise
        /// Cooking; Processed is Issuing with packing and Ready without. Values not listed return
        /// null, so callers must handle a missing label.
        /// </summary>
        public static string MapReadinessStatus(
            KitchenOrderItemProcessingStatus status,
            bool packedStatusOnCookingEnabled,
            bool cookingCompleted)
        {
            switch (status)
            {
                case KitchenOrderItemProcessingStatus.Served:
                    return ReadinessServed;
                case KitchenOrderItemProcessingStatus.Processed:
                    return packedStatusOnCookingEnabled ? ReadinessIssuing : ReadinessReady;
                case KitchenOrderItemProcessingStatus.Processing4:
                    if (!packedStatusOnCookingEnabled)
                        return ReadinessCooking;
                    return cookingCompleted ? ReadinessReady : ReadinessCooking;
                case KitchenOrderItemProcessingStatus.Processing1:
                case KitchenOrderItemProcessingStatus.Processing2:
                case KitchenOrderItemProcessingStatus.Processing3:
                    return ReadinessCooking;
                case KitchenOrderItemProcessingStatus.Idle:
                    return ReadinessWaiting;
                default:
                    return null;
            }
        }
    }
}
