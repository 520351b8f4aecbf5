/// <summary>
/// Balancer statuses numbered 19 to 23. They continue from DeliveryStatuses, which ends at 18.
/// </summary>
public enum BalancerStatuses
{
    QUEUED = 19,
    READY_FOR_COOKING = 20,
    COOKING_4 = 21,
    COMPLETED = 22,
    QUEUEDSERVED = 23,
}
