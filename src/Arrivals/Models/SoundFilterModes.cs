/*
 * Three fixed string values for sound filter modes.
 */
namespace Brarovo.Front.Api.Arrivals.Models
{
    public static class SoundFilterModes
    {
        public const string ShowTables = "showTables";
        public const string HideTables = "hideTables";
        public const string NotUse = "notUse";
    }
}
