/// <summary>
/// Kitchen statuses numbered 0 to 8. Together with DeliveryStatuses and BalancerStatuses they cover
/// 0 to 23 with no overlap.
/// </summary>
public enum KitchenStatuses
{
    Added = 0,
    Idle = 1,
    Processing1 = 2,
    Processing2 = 3,
    Processing3 = 4,
    Processing4 = 5,
    Processed = 6,
    Served = 7,
    Cancelled = 8,
}
