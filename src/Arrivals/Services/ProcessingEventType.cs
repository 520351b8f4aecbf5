namespace Brarovo.Front.Api.Arrivals.Services {
    /// <summary>
    /// Kind of processing event: a single order change or a full refresh.
    /// </summary>
    public enum ProcessingEventType {
        OrderChanged = 0,
        FullRefresh = 1
    }
}
