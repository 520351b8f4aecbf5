namespace Brarovo.Front.Api.Arrivals.Services.Interfaces
{
    /// <summary>
    /// Restaurant-wide settings of the host restaurant.
    /// </summary>
    public interface IRestaurantSettingsProvider
    {
        bool PackedStatusOnCookingEnabled { get; }

        void Refresh();
    }
}
