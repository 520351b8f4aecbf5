using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Type of order processing event.
    /// </summary>
    public enum ProcessingEventType
    {
        /// <summary>Single order changed — add or update in cache.</summary>
        OrderChanged,

        /// <summary>Full cache refresh requested.</summary>
        FullRefresh
    }
    
    /// <summary>
    /// Event in the processing queue.
    /// </summary>
    public class ProcessingEvent
    {
        /// <summary>
        /// OrderId is set only for OrderChanged events; FullRefresh events leave it null.
        /// </summary>
        public ProcessingEventType EventType { get; set; }
        public Guid? OrderId { get; set; }
        public string Source { get; set; }
        public DateTime EnqueuedAt { get; set; }
    }
    
    /// <summary>
    /// Result of grouping multiple events into a single batch.
    /// Encapsulates what happened since the first event in the debounce window.
    /// </summary>
    public class ProcessingBatch
    {
        /// <summary>
        /// Whether a full cache refresh is needed. When true, <see cref="ChangedOrderIds"/>
        /// is cleared and irrelevant — full refresh rebuilds the entire cache.
        /// </summary>
        public bool RequiresFullRefresh { get; set; }

        /// <summary>
        /// IDs of individual orders that changed during the debounce window.
        /// Only meaningful when <see cref="RequiresFullRefresh"/> is false.
        /// </summary>
        public HashSet<Guid> ChangedOrderIds { get; set; } = new HashSet<Guid>();

        /// <summary>Human-readable source of the first event in this batch (for logging).</summary>
        public string Source { get; set; }

        /// <summary>When the first event was enqueued (for latency diagnostics).</summary>
        public DateTime EarliestEventTime { get; set; }

        /// <summary>Total number of raw events coalesced into this batch.</summary>
        public int CoalescedCount { get; set; }
    }
    
    /// <summary>
    /// Queue-based order processing for kitchen observer events.
    /// 
    /// Provides:
    /// 1. Individual changed orders for partial updates
    /// 2. FullRefresh only when requested explicitly
    /// 3. Debouncing (50 ms) to coalesce rapid events into batches
    /// </summary>
    public class KitchenOrderProcessingQueue : IDisposable
    {
        /// <summary>
        /// With 50 ms, a burst of events arriving within 50 ms of the first one becomes one batch.
        /// </summary>
        private const int DefaultDebounceWindowMs = 50;
        /// <summary>
        /// Caps one batch so a steady stream of events cannot hold the debounce loop open past the
        /// window and stall dispatch.
        /// </summary>
        private const int MaxBatchSize = 500;
        
        private readonly BlockingCollection<ProcessingEvent> _eventQueue;
        private readonly Thread _processingThread;
        private readonly CancellationTokenSource _cts;
        private readonly Action<ProcessingBatch> _batchProcessor;

        private readonly int _debounceWindowMs;
        
        private volatile bool _disposed;

        public int QueueSize => _eventQueue.Count;
        
        /// <summary>
        /// Creates a new processing queue.
        /// </summary>
        /// <param name="batchProcessor">
        /// Delegate that processes a coalesced batch. Called on the background thread.
        /// Must not throw — exceptions are caught and logged, but the batch is not retried.
        /// </param>
        /// <param name="debounceWindowMs">
        /// Debounce window in milliseconds — events within this window are coalesced.
        /// Default: 50 ms.
        /// </param>
        public KitchenOrderProcessingQueue(
            Action<ProcessingBatch> batchProcessor,
            int debounceWindowMs = DefaultDebounceWindowMs)
        {
            _batchProcessor = batchProcessor ?? throw new ArgumentNullException(nameof(batchProcessor));
            _debounceWindowMs = debounceWindowMs;

            _cts = new CancellationTokenSource();
            // Unbounded, so TryAdd only fails after CompleteAdding or disposal, never because the
            // queue is full.
            _eventQueue = new BlockingCollection<ProcessingEvent>(new ConcurrentQueue<ProcessingEvent>());

            // Background thread, so a Dispose that is never called does not keep the process
            // alive.
            _processingThread = new Thread(ProcessingLoop)
            {
                Name = "Arrivals-OrderProcessing",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
        }

        /// <summary>
        /// Starts the background processing thread.
        /// </summary>
        public void Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(KitchenOrderProcessingQueue));
            }

            // Thread.Start throws on a second call, so Start must be called only once.
            _processingThread.Start();
        }

        /// <summary>
        /// Enqueues a partial refresh for a single order that changed.
        /// </summary>
        public void EnqueueOrderChanged(Guid orderId, string source)
        {
            // After disposal, events are dropped silently instead of throwing into the caller.
            if (_disposed)
            {
                return;
            }
            
            // The result of TryAdd is ignored: an event that races with Dispose is simply lost.
            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.OrderChanged,
                OrderId = orderId,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Enqueues a full cache refresh. Use only when the change cannot be
        /// attributed to a specific order (bootstrap, settings change, server restart).
        /// </summary>
        public void EnqueueFullRefresh(string source)
        {
            if (_disposed)
            {
                return;
            }
            
            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.FullRefresh,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }
        
        /// <summary>
        /// Background processing loop.
        /// Takes events from the queue, coalesces them via debounce,
        /// and dispatches the resulting batch.
        /// </summary>
        private void ProcessingLoop()
        {
            var token = _cts.Token;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Block until at least one event arrives
                    ProcessingEvent firstEvent;
                    try
                    {
                        // Blocks with no timeout; only an arriving event or cancellation wakes the
                        // thread.
                        firstEvent = _eventQueue.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    var batch = CoalesceBatch(firstEvent, token);

                    try
                    {
                        // A throwing processor loses that batch; the loop moves on to the next
                        // event.
                        _batchProcessor(batch);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            PluginContext.Log.Error($"[ProcessingQueue] Batch processing error: {ex}");
                        }
                        catch
                        {
                            // Swallow log failures: if the error handler itself throws,
                            // the processing thread would die silently. Never let this happen.
                        }
                        // Don't retry — better to produce stale data than to crash
                    }

                    // Counts only rise on this thread; readers elsewhere may see slightly stale
                    // values.
                    ProcessedEventCount += batch.CoalescedCount;
                    ProcessedBatchCount++;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    try
                    {
                        PluginContext.Log.Error($"[ProcessingQueue] Processing loop error: {ex}");
                    }
                    catch
                    {
                        // Swallow — see note above.
                    }
                    try
                    {
                        // Short pause so a loop error that repeats on every pass does not spin the
                        // CPU.
                        Thread.Sleep(100);
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Takes the first event and any subsequent events within the debounce window,
        /// coalescing them into a single batch.
        /// </summary>
        private ProcessingBatch CoalesceBatch(ProcessingEvent firstEvent, CancellationToken token)
        {
            var batch = new ProcessingBatch
            {
                Source = firstEvent.Source,
                EarliestEventTime = firstEvent.EnqueuedAt,
                CoalescedCount = 1
            };

            ApplyEventToBatch(batch, firstEvent);
            
            // Wait for debounce window, collecting any additional events
            var deadline = DateTime.UtcNow.AddMilliseconds(_debounceWindowMs);

            // Example: with a 50 ms window, events taken at 10, 30 and 45 ms all join the batch;
            // the window is measured from the first event and is not extended by later ones.
            while (DateTime.UtcNow < deadline && batch.CoalescedCount < MaxBatchSize)
            {
                // Rounds down, so less than 1 ms remaining gives 0 and ends the window.
                var remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0)
                {
                    break;
                }
                
                try
                {
                    // A timeout means no event arrived before the deadline, so the batch is
                    // dispatched.
                    if (_eventQueue.TryTake(out var evt, remainingMs, token))
                    {
                        ApplyEventToBatch(batch, evt);
                        batch.CoalescedCount++;
                    }
                    else
                    {
                        break; // Debounce window expired
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            
            return batch;
        }
        
        /// <summary>
        /// Merges an event into the batch, handling FullRefresh override.
        /// </summary>
        private static void ApplyEventToBatch(ProcessingBatch batch, ProcessingEvent evt)
        {
            switch (evt.EventType)
            {
                case ProcessingEventType.OrderChanged:
                    // Once a full refresh is pending, single IDs are not collected, since a full
                    // rebuild covers them.
                    if (!batch.RequiresFullRefresh && evt.OrderId.HasValue)
                    {
                        batch.ChangedOrderIds.Add(evt.OrderId.Value);
                    }
                    break;
                    
                case ProcessingEventType.FullRefresh:
                    // FullRefresh wins whatever its position: IDs gathered before it are
                    // discarded, and later OrderChanged events are skipped.
                    batch.RequiresFullRefresh = true;
                    batch.ChangedOrderIds.Clear();
                    break;
                    
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        /// <summary>
        /// Stops the processing thread and disposes resources.
        /// Called on plugin shutdown.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            
            _disposed = true;
            // Cancel first so a blocked Take or TryTake returns and the loop exits.
            _cts.Cancel();

            // Close the queue to wake up any blocked Take(), then join
            _eventQueue.CompleteAdding();

            if (_processingThread.IsAlive)
            {
                // Waits at most 3 s; if a batch is still running, the queue is disposed under it
                // anyway.
                _processingThread.Join(TimeSpan.FromSeconds(3));
            }
            
            _cts.Dispose();
            _eventQueue.Dispose();
        }

        // Diagnostic counters (written from the processing thread only)
        public long ProcessedBatchCount;
        public long ProcessedEventCount;
    }
}
