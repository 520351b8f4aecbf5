using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Brarovo.Front.Api.Arrivals.Services
{
	/// <summary>
	/// Событие для очереди обработки
	/// </summary>
	public class ProcessingEvent
	{
		/// <summary>
		/// A batch with RequiresFullRefresh set has an empty ChangedOrderIds. RequiresCacheRebuild
		/// always comes with RequiresFullRefresh.
		/// </summary>
		public ProcessingEventType EventType { get; set; }
		public Guid? OrderId { get; set; }
		public string Source { get; set; }
		public DateTime EnqueuedAt { get; set; }
	}

	/// <summary>
	/// Результат объединения событий в debounce окне
	/// </summary>
	public class ProcessingBatch
	{
		public bool RequiresFullRefresh { get; set; }
		public bool RequiresCacheRebuild { get; set; }
		public string Source { get; set; }
		public DateTime EarliestEventTime { get; set; }
		public int CoalescedCount { get; set; }
		public HashSet<Guid> ChangedOrderIds { get; set; } = new HashSet<Guid>();
	}

	/// <summary>
	/// Очередь обработки событий кухни с debounce
	/// Принимает события от разных источников и обрабатывает их в одном потоке.
	/// Применяет debounce для объединения множества событий в один batch.
	/// </summary>
	public class KitchenOrderProcessingQueue : IDisposable
	{
		// 50ms debounce window
		private const int DefaultDebounceWindowMs = 50;

		// --- ОГРАНИЧЕНИЕ БАТЧА ---
		// Максимальное количество событий в одном батче (CoalescedCount).
		// Предотвращает бесконечный сбор событий при постоянном потоке событий.
		//
		// Если потребуется больший батч - увеличить MaxBatchSize
		private const int MaxBatchSize = 500;

		private readonly BlockingCollection<ProcessingEvent> _eventQueue;
		private readonly Thread _processingThread;
		private readonly CancellationTokenSource _cts;
		private readonly Action<ProcessingBatch> _batchProcessor;
		private readonly int _debounceWindowMs;
		private volatile bool _disposed;

		// Статистика для диагностики
		public long ProcessedBatchCount;
		public long ProcessedEventCount;

		/// <summary>
		/// Размер очереди событий (для диагностики)
		/// </summary>
		public int QueueSize => _eventQueue.Count;

		// Конструктор и обработка событий
		public KitchenOrderProcessingQueue(Action<ProcessingBatch> batchProcessor, int debounceWindowMs = DefaultDebounceWindowMs)
		{
			_batchProcessor = batchProcessor ?? throw new ArgumentNullException(nameof(batchProcessor));
			_debounceWindowMs = debounceWindowMs;
			_cts = new CancellationTokenSource();

			// The queue is FIFO and unbounded, so TryAdd never refuses an event for lack of
			// capacity.
			_eventQueue = new BlockingCollection<ProcessingEvent>(new ConcurrentQueue<ProcessingEvent>());
			// This is a background thread, so it does not keep the process alive. It does nothing
			// until Start is called.
			_processingThread = new Thread(ProcessingLoop)
			{
				Name = "Arrivals-OrderProcessing",
				IsBackground = true,
				Priority = ThreadPriority.Normal
			};
		}

		/// <summary>
		/// Запустить обработчик очереди
		/// </summary>
		public void Start()
		{
			if (_disposed)
				throw new ObjectDisposedException(nameof(KitchenOrderProcessingQueue));

			// A second Start call throws, because a thread can be started only once.
			_processingThread.Start();
		}

		/// <summary>
		/// Добавить событие изменения заказа в очередь
		/// Неблокирует вызывающий поток
		/// </summary>
		public void EnqueueOrderChanged(Guid orderId, string source)
		{
			if (_disposed)
				return;

			var evt = new ProcessingEvent
			{
				EventType = ProcessingEventType.OrderChanged,
				OrderId = orderId,
				Source = source,
				EnqueuedAt = DateTime.UtcNow
			};

			_eventQueue.TryAdd(evt);
		}

		/// <summary>
		/// Добавить событие полного обновления в очередь
		/// </summary>
		public void EnqueueFullRefresh(string source)
		{
			if (_disposed)
				return;

			var evt = new ProcessingEvent
			{
				EventType = ProcessingEventType.FullRefresh,
				Source = source,
				EnqueuedAt = DateTime.UtcNow
			};

			_eventQueue.TryAdd(evt);
		}

		/// <summary>
		/// Добавить событие полной пересборки кэша в очередь.
		/// При коалесцировании приоритетно над FullRefresh/OrderChanged → батч с RequiresCacheRebuild.
		/// </summary>
		public void EnqueueCacheRebuild(string source)
		{
			if (_disposed)
				return;

			var evt = new ProcessingEvent
			{
				EventType = ProcessingEventType.CacheRebuild,
				Source = source,
				EnqueuedAt = DateTime.UtcNow
			};

			_eventQueue.TryAdd(evt);
		}

		/// <summary>
		/// Основной цикл обработки событий с debounce
		/// </summary>
		private void ProcessingLoop()
		{
			CancellationToken token = _cts.Token;

			while (!token.IsCancellationRequested)
			{
				try
				{
					// Ждем первое событие
					ProcessingEvent firstEvent;
					try
					{
						firstEvent = _eventQueue.Take(token);
					}
					catch (OperationCanceledException)
					{
						break;
					}

					// Собираем все события в debounce окне
					ProcessingBatch batch = CoalesceBatch(firstEvent, token);

					// Обрабатываем batch
					try
					{
						// The processor runs on the queue thread. Its exceptions are logged, the
						// counters below still increase, and the loop continues.
						_batchProcessor(batch);
					}
					catch (Exception ex)
					{
						try
						{
							PluginContext.Log.Error($@"[ProcessingQueue] Batch processing error: {ex}");
						}
						catch
						{
							// Проглатываем ошибки логирования
						}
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
					try
					{
						PluginContext.Log.Error($@"[ProcessingQueue] Processing loop error: {ex}");
					}
					catch
					{
						// Проглатываем ошибки логирования
					}
					// Continue processing instead of dying
					// Спокойно проглатываем ошибку и ждем
					try
					{
						// The 100 ms pause keeps a repeating error from turning into a tight spin.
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
		/// Собрать события в batch в течение debounce окна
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

			// Собираем события в debounce окне
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(_debounceWindowMs);

			// When 500 events are already waiting, the batch closes at 500 and the remainder goes
			// to the next batch.
			while (DateTime.UtcNow < deadline && batch.CoalescedCount < MaxBatchSize)
			{
				// The cast truncates, so less than 1 ms left counts as 0 and ends the window.
				int remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
				if (remainingMs <= 0)
					break;

				try
				{
					// On cancellation the events collected so far are still returned and processed
					// once.
					if (_eventQueue.TryTake(out ProcessingEvent evt, remainingMs, token))
					{
						ApplyEventToBatch(batch, evt);
						batch.CoalescedCount++;
					}
					else
					{
						// Таймаут - выходим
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
		/// Применить событие к batch
		/// Слияние событий:
		/// - CacheRebuild поглощает все события, включая FullRefresh
		/// - FullRefresh поглощает все OrderChanged
		/// - OrderChanged объединяет ID в множество
		/// </summary>
		private static void ApplyEventToBatch(ProcessingBatch batch, ProcessingEvent evt)
		{
			switch (evt.EventType)
			{
				case ProcessingEventType.FullRefresh:
					// FullRefresh поглощает все события
					batch.RequiresFullRefresh = true;
					// Because RequiresFullRefresh stays set, any later OrderChanged in the same
					// batch is ignored.
					batch.ChangedOrderIds.Clear(); // Очищаем частные ID при наличии Full Refresh
					break;

				case ProcessingEventType.CacheRebuild:
					// Полная пересборка кэша сильнее FullRefresh — поглощает всё,
					// включая FullRefresh. Устанавливаем И RequiresCacheRebuild И RequiresFullRefresh.
					batch.Source = evt.Source; // upgrade source; стратегия полной пересборки доминирует
					batch.RequiresCacheRebuild = true;
					batch.RequiresFullRefresh = true;
					batch.ChangedOrderIds.Clear();
					break;

				case ProcessingEventType.OrderChanged:
					// Добавляем конкретный order ID если ещё нет Full Refresh
					if (!batch.RequiresFullRefresh && evt.OrderId.HasValue)
					{
						batch.ChangedOrderIds.Add(evt.OrderId.Value);
					}
					break;

				default:
					// This exception reaches the loop's outer catch, so the events already taken
					// for this batch are dropped after logging.
					throw new ArgumentOutOfRangeException();
			}
		}

		public void Dispose()
		{
			if (_disposed)
				return;

			_disposed = true;

			// Отменяем обработку
			_cts.Cancel();
			// Cancel interrupts a blocked Take or TryTake. CompleteAdding keeps later adds from
			// entering the queue.
			_eventQueue.CompleteAdding();

			// Ждём окончания текущей обработки (3 сек таймаут)
			if (_processingThread.IsAlive)
			{
				// Dispose waits at most 3 s for the batch in progress.
				_processingThread.Join(TimeSpan.FromSeconds(3));
			}

			_cts.Dispose();
			_eventQueue.Dispose();
		}
	}
}
