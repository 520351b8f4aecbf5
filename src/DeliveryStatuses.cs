/// <summary>
/// Delivery statuses numbered 9 to 18. They sit between KitchenStatuses, which ends at 8, and
/// BalancerStatuses.
/// </summary>
public enum DeliveryStatuses
{
    New = 9,
    Confirmed = 10,
    CookingStarted = 11,
    CookingCompleted = 12,
    Packed = 13,
    Waiting = 14,
    OnWay = 15,
    Delivered = 16,
    Closed = 17,
    Cancelled = 18,
}
