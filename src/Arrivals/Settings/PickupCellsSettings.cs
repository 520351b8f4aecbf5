/*
 * Holds whether pickup cells are active and an external-data key that starts as the constant
 * default.
 */
namespace Brarovo.Front.Api.Arrivals.Settings
{
    public class PickupCellsSettings
    {
        public bool IsActive { get; set; }

        public const string DefaultExternalDataKey = "braleria.icity.pickup.cells";
        public string ExternalDataKey { get; set; } = DefaultExternalDataKey;
    }
}
