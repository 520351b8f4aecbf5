/*
 * Plain mutable holder pairing a string key and value with an on/off flag.
 */
namespace Brarovo.Front.Api.DigitalSignage.Settings
{
    public class ExternalDataToShowPaymentScreen
    {
        public bool IsActive { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
