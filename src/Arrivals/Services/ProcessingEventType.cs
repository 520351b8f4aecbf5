namespace Brarovo.Front.Api.Arrivals.Services {
    /// <summary>
    /// Kind of processing event: a single order change, a full refresh or a cache rebuild.
    /// </summary>
    public enum ProcessingEventType {
        OrderChanged = 0,
        FullRefresh = 1,
        CacheRebuild = 2
    }
}
