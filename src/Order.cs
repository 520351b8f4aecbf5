/// <summary>
/// Values are implicit, from 0 for Added to 9 for Packed, so inserting a member renumbers every
/// member after it.
/// </summary>
public enum KitchenStatuses
{
    // added to kitchen, food is not cooked
    Added,
    
    // idle
    Idle,
    
    // cooking process states
    Processing1,
    Processing2,
    Processing3,
    Processing4,
    
    // food is cooked
    Processed,
    
    // food is served
    Served,
    
    // order is cancelled
    Cancelled,

    // Order is packed to be transported to client
    Packed
}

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

/// <summary>
/// Numbering continues right after DeliveryStatuses.Cancelled (18), so these values never collide
/// with delivery statuses.
/// </summary>
public enum BalancerStatuses
{
    QUEUED = 19,
    READY_FOR_COOKING = 20,
    COOKING_4 = 21,
    COMPLETED = 22,
    QUEUEDSERVED = 23,
}
