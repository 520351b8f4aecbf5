/*
 * Merges order-change, full-refresh and cache-rebuild requests from any thread into batches for
 * one callback. Enqueue methods add timestamped events to an unbounded FIFO queue. After Start,
 * one background thread blocks for an event, then collects more for up to the debounce window or
 * the batch cap and hands the merged batch to the callback. Events queued before Start wait until
 * the thread runs. Dispose stops enqueueing, cancels the thread and waits briefly for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// A single queued request; OrderId is set only for OrderChanged events.
    /// </summary>
    public class ProcessingEvent
    {
        public ProcessingEventType EventType { get; set; }
        public Guid? OrderId { get; set; }
        public string Source { get; set; }
        public DateTime EnqueuedAt { get; set; }
    }

    /// <summary>
    /// Merged result of several events. Whenever RequiresFullRefresh is true, ChangedOrderIds is
    /// empty, and RequiresCacheRebuild always comes with RequiresFullRefresh.
    /// </summary>
    public class ProcessingBatch
    {
        public bool RequiresFullRefresh { get; set; }
        public bool RequiresCacheRebuild { get; set; }
        /// <summary>
        /// Source of the first event, unless a CacheRebuild in the batch replaced it with its own
        /// source.
        /// </summary>
        public string Source { get; set; }
        public DateTime EarliestEventTime { get; set; }
        public HashSet<Guid> ChangedOrderIds { get; set; } = new HashSet<Guid>();
        /// <summary>
        /// Counts every event taken into the batch, duplicates and superseded ones included.
        /// </summary>
        public int CoalescedCount { get; set; }
    }

    /// <summary>
    /// Processes order-change, full-refresh and cache-rebuild events in a dedicated background thread.
    /// Bursts from multiple sources are coalesced to avoid overlapping scans and duplicate restarts.
    /// </summary>
    public class KitchenOrderProcessingQueue : IDisposable
    {
        /// <summary>
        /// Measured from the moment the first event of a batch is taken, not from when it was
        /// enqueued.
        /// </summary>
        private const int DefaultDebounceWindowMs = 50;
        /// <summary>
        /// A batch stops growing at 500 events even if the window is still open.
        /// </summary>
        private const int MaxBatchSize = 500;

        private readonly BlockingCollection<ProcessingEvent> _eventQueue;
        private readonly Thread _processingThread;
        private readonly CancellationTokenSource _cts;
        private readonly Action<ProcessingBatch> _batchProcessor;
        private readonly int _debounceWindowMs;
        private volatile bool _disposed;
        /// <summary>
        /// Written only by the processing thread after each batch; ProcessedEventCount grows by the
        /// batch's CoalescedCount.
        /// </summary>
        public long ProcessedBatchCount;
        public long ProcessedEventCount;

        /// <summary>
        /// Events still waiting, not counting those already taken into the batch being built.
        /// </summary>
        public int QueueSize => _eventQueue.Count;

        /// <summary>
        /// The thread is created here but not started; as a background thread it does not keep the
        /// process alive.
        /// </summary>
        public KitchenOrderProcessingQueue(Action<ProcessingBatch> batchProcessor, int debounceWindowMs = DefaultDebounceWindowMs)
        {
            _batchProcessor = batchProcessor ?? throw new ArgumentNullException(nameof(batchProcessor));
            _debounceWindowMs = debounceWindowMs;
            _cts = new CancellationTokenSource();
            _eventQueue = new BlockingCollection<ProcessingEvent>(new ConcurrentQueue<ProcessingEvent>());

            _processingThread = new Thread(ProcessingLoop)
            {
                Name = "Arrivals-OrderProcessing",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
        }

        /// <summary>
        /// A second call throws, because a Thread can be started only once.
        /// </summary>
        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(KitchenOrderProcessingQueue));

            _processingThread.Start();
        }

        /// <summary>
        /// After Dispose, events are dropped silently rather than throwing.
        /// </summary>
        public void EnqueueOrderChanged(Guid orderId, string source)
        {
            if (_disposed)
                return;

            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.OrderChanged,
                OrderId = orderId,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        public void EnqueueFullRefresh(string source)
        {
            if (_disposed)
                return;

            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.FullRefresh,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        public void EnqueueCacheRebuild(string source)
        {
            if (_disposed)
                return;

            _eventQueue.TryAdd(new ProcessingEvent
            {
                EventType = ProcessingEventType.CacheRebuild,
                Source = source,
                EnqueuedAt = DateTime.UtcNow
            });
        }

        /// <summary>
        /// The callback's exceptions are logged and the loop continues, so the counters advance
        /// even for a failed batch.
        /// </summary>
        private void ProcessingLoop()
        {
            var token = _cts.Token;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    ProcessingEvent firstEvent;
                    try
                    {
                        firstEvent = _eventQueue.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    var batch = CoalesceBatch(firstEvent, token);
                    try
                    {
                        _batchProcessor(batch);
                    }
                    catch (Exception ex)
                    {
                        // Logging itself can throw once the plugin context is gone; swallowing
                        // that keeps the thread alive.
                        try { PluginContext.Log.Error($"[ProcessingQueue] Batch processing error: {ex}"); } catch { /* plugin context disposed */ }
                    }

                    ProcessedEventCount += batch.CoalescedCount;
                    ProcessedBatchCount++;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors, including an unknown event type, discard that batch's events,
                    // log them and pause 100 ms so a repeating error cannot spin the CPU.
                    try { PluginContext.Log.Error($"[ProcessingQueue] Processing loop error: {ex}"); } catch { /* plugin context disposed */ }
                    try { Thread.Sleep(100); } catch (ThreadInterruptedException) { break; }
                }
            }
        }

        /// <summary>
        /// With events at 0 ms, 20 ms and 60 ms, the deadline is 50 ms: the second event joins,
        /// TryTake then times out, and the third event starts the next batch.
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

            var deadline = DateTime.UtcNow.AddMilliseconds(_debounceWindowMs);

            while (DateTime.UtcNow < deadline && batch.CoalescedCount < MaxBatchSize)
            {
                // TryTake treats -1 as waiting forever and rejects other negatives, so any
                // non-positive remainder, such as 0.4 ms truncated to 0, ends the batch.
                var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                    break;

                try
                {
                    ProcessingEvent nextEvent;
                    // Also returns false when adding is completed and the queue is empty.
                    if (_eventQueue.TryTake(out nextEvent, remaining, token))
                    {
                        ApplyEventToBatch(batch, nextEvent);
                        batch.CoalescedCount++;
                    }
                    else
                    {
                        break;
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
        /// A full refresh supersedes all pending order-level refreshes:
        /// once a full refresh is in the batch, further OrderChanged events add nothing.
        /// A cache rebuild also supersedes pending order-level refreshes because the
        /// full refresh it triggers will read from the rebuilt cache.
        /// </summary>
        private static void ApplyEventToBatch(ProcessingBatch batch, ProcessingEvent evt)
        {
            // Events OrderChanged(A), FullRefresh, OrderChanged(B) give RequiresFullRefresh with
            // no ids: A is cleared and B is ignored.
            switch (evt.EventType)
            {
                case ProcessingEventType.FullRefresh:
                    batch.RequiresFullRefresh = true;
                    batch.ChangedOrderIds.Clear();
                    break;

                case ProcessingEventType.CacheRebuild:
                    batch.Source = evt.Source;
                    batch.RequiresCacheRebuild = true;
                    batch.RequiresFullRefresh = true;
                    batch.ChangedOrderIds.Clear();
                    break;

                case ProcessingEventType.OrderChanged:
                    if (!batch.RequiresFullRefresh && evt.OrderId.HasValue)
                        batch.ChangedOrderIds.Add(evt.OrderId.Value);
                    break;

                default:
                    // The exception reaches the outer catch in ProcessingLoop.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Order matters: the flag stops new events, Cancel wakes a blocked Take or TryTake, and
        /// the join waits up to 3 s for a running callback before the token source and queue are
        /// disposed. Before Start the thread is not alive, so no join happens.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _cts.Cancel();
            _eventQueue.CompleteAdding();

            if (_processingThread.IsAlive)
            {
                _processingThread.Join(TimeSpan.FromSeconds(3));
            }

            _cts.Dispose();
            _eventQueue.Dispose();
        }
    }
}
