/// <summary>
/// Plain data holder for a modifier's grill flags, amounts, name and optional sum.
/// </summary>
internal class InternalModifier
{
    public bool SmartGrill { get; set; }

    public decimal DefaultAmount { get; set; }

    public decimal Amount { get; set; }

    public string Name { get; set; }

    public bool PrintGrillSlip { get; set; }

    public decimal? Sum { get; set; }
}
