/*
 * Turns a POS order and its kitchen order into the Models.Order record shown to customers on an
 * external display. One MakeOrder overload starts from the POS order and finds its kitchen order
 * in a supplied list. The other starts from a kitchen order and loads its base order, which may be
 * missing. Both set statuses by scanning kitchen item states in a fixed priority, copy customer
 * and delivery details, and derive cooking timings from item timestamps. The POS-order overload
 * can also read pickup-cell JSON from order external data and, under test settings, store one
 * first; the class keeps no state of its own between calls.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Has no fields, so each call works only from its arguments and from what PluginContext
    /// returns at that moment.
    /// </summary>
    public class ArrivalsOrderFactory
    {
        /// <summary>
        /// Формирование информации заказа для отображения покупателям на экране внешнего дисплея
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="workWithoutKitchen">true, если работаем без кухни</param>
        /// <param name="kitchenOrders">Список блюд кухонного заказа</param>
        /// <param name="logDebug">Нужно ли выводить доп.логи</param>
        /// <returns>
        /// Информация для отображения
        /// </returns>
        internal Models.Order MakeOrder(IOrder order, bool workWithoutKitchen, List<IKitchenOrder> kitchenOrders, bool logDebug, TestExternalData testExternalData, PickupCellsSettings externalDataToShow)
        {
            // Matches on BaseOrderId. If several kitchen orders point at the same order, only the
            // first in list order is used. With no match, every kitchen-derived field below falls
            // back to order data or stays null. The list itself must not be null, since
            // FirstOrDefault throws on a null source.
            var kitchenOrder = kitchenOrders.FirstOrDefault(x => x.BaseOrderId == order.Id);

            // With logDebug set, the order and kitchen order are dumped as JSON.
            // ReferenceLoopHandling.Ignore drops back-references, which Json.NET would otherwise
            // reject with an exception on a reference cycle.
            if (logDebug)
            {
                PluginContext.Log.Info($"Make order for order {order.Number} status {order.Status} kitchen order {kitchenOrder?.Number} kitchen order status {kitchenOrder?.Items?.FirstOrDefault()?.ProcessingStatus}");
                PluginContext.Log.Info("order " + JsonConvert.SerializeObject(order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                if (kitchenOrder != null)
                {
                    PluginContext.Log.Info("kitchenOrder " + JsonConvert.SerializeObject(kitchenOrder, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                }
            }

            // Id is the kitchen order's Id, or Guid.Empty when there is no kitchen order, and
            // OrderStatus repeats KitchenStatusName. StartCookingTime is the earliest non-null
            // Processing1BeginTime; OrderBy sorts nulls first, so FirstOrDefault skips past them.
            // Lacking one, order items are sorted with non-deleted ones last, and the last item's
            // PrintTime is used, then BillTime. OrderCookingCompletedTime is set only when every
            // kitchen item has a completion time and is then the latest of them. SystemCookingTime
            // is the largest item CookingTime. With no order type, the service type is the
            // lowercase name of DeliveryByCourier.
            var result = new Models.Order
            {
                Id = kitchenOrder?.Id ?? Guid.Empty,
                Number = order.Number,
                ExternalNumber = order.ExternalNumber,
                KitchenStatus = GetKitchenStatus(order, kitchenOrder, workWithoutKitchen),
                KitchenStatusName = GetKitchenStatusName(order, kitchenOrder),
                TableNumber = order?.Tables?.FirstOrDefault()?.Number.ToString() ?? kitchenOrder?.Table?.Number.ToString(),
                OrderStatus = GetKitchenStatusName(order, kitchenOrder),

                StartCookingTime = kitchenOrder?.Items?.OrderBy(x => x.Processing1BeginTime)?.FirstOrDefault(x => x.Processing1BeginTime.HasValue)?.Processing1BeginTime ?? order?.Items?.OrderBy(x => x.Status != OrderItemStatus.Deleted)?.LastOrDefault()?.PrintTime ?? order.BillTime,

                OrderCookingCompletedTime = kitchenOrder?.Items != null && kitchenOrder.Items.All(x => x.ProcessingCompleteTime != null) ? kitchenOrder?.Items?.OrderBy(x => x.ProcessingCompleteTime)?.LastOrDefault(x => x.ProcessingCompleteTime != null)?.ProcessingCompleteTime : null,

                SystemCookingTime = kitchenOrder?.Items?.OrderBy(x => x.CookingTime)?.LastOrDefault(x => x.CookingTime != null)?.CookingTime,

                OrderServiceType = order?.OrderType?.OrderServiceType.ToString().ToLower() ?? OrderServiceTypes.DeliveryByCourier.ToString().ToLower(),
                SourceName = order.OriginName,
            };

            // The first customer id fills name and phone from the client card. Phones are sorted
            // so IsMain ones come first, because false sorts before true, and the first non-blank
            // value wins.
            if (order.CustomerIds?.Count > 0)
            {
                var client = PluginContext.Operations.GetClientById(order.CustomerIds.First());
                result.ClientName = client.Name;
                result.ClientPhoneNumber = client.Phones?.OrderBy(x => !x.IsMain)?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Value))?.Value;
            }

            // For delivery orders, the delivery's own client name and phone replace the card
            // values only when they are non-blank; the other delivery fields are copied as they
            // are.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (logDebug)
                {
                    PluginContext.Log.Info("deliveryOrder " + JsonConvert.SerializeObject(deliveryOrder, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                }
                result.IsDelivery = true;
                // Status code and label come from two separate methods that have to stay
                // consistent; both use kitchen item states when the delivery status is outside
                // their listed cases.
                result.DeliveryStatus = GetDeliveryStatus(deliveryOrder, kitchenOrder);
                result.DeliveryStatusName = GetDeliveryStatusName(deliveryOrder, kitchenOrder);
                result.CookingFinishTime = deliveryOrder.CookingFinishTime;

                if (!string.IsNullOrWhiteSpace(deliveryOrder.ClientName))
                {
                    result.ClientName = deliveryOrder.ClientName;
                }
                if (!string.IsNullOrWhiteSpace(deliveryOrder.Phone))
                {
                    result.ClientPhoneNumber = deliveryOrder.Phone;
                }

                result.CourierName = deliveryOrder.Courier?.Name;
                result.DeliveryEstimatedTime = deliveryOrder.PredictedDeliveryTime;
                result.DeliveryEstimatedDuration = deliveryOrder.ExpectedDuration;
                result.DeliverySentTime = deliveryOrder.SendTime;
                result.DeliveryOnWayTime = deliveryOrder.Duration;
                result.OrderDeliveredTime = deliveryOrder.ActualDeliverTime;
                result.ClientComment = deliveryOrder.Comment;
                // A client-set delivery time is kept only when its year is past the fixed cutoff.
                // Earlier values, such as a default DateTime with year 1, become null.
                result.DeliveryTimeSetByClient = deliveryOrder.ExpectedDeliverTime.Year > 2023 ? deliveryOrder.ExpectedDeliverTime : (DateTime?)null;

                result.OrderCancellationReason = deliveryOrder.CancelCause?.Name;
                result.OrderCancellationComment = deliveryOrder.CancelComment;
                result.OrderCancellationTime = deliveryOrder.CancelTime;
            }
            else
            {
                // Non-delivery orders get the literal code NONE; IsDelivery, DeliveryStatusName
                // and the delivery timings are not set for them here.
                result.DeliveryStatus = "NONE";
            }

            // Waiting time is the planned end (start plus system cooking time) minus the actual
            // end: the kitchen completion time, else the delivery's CookingFinishTime, else now.
            // Example: start 12:00, cooking time 15 min, completed 12:20 gives 12:15 − 12:20 = −5
            // min, so TimeoutIndicator is true; completed 12:10 gives +5 min and false. Both
            // fields stay unset unless a start time and a system cooking time are known.
            if (result.StartCookingTime != null && result.SystemCookingTime != null)
            {
                result.WaitingCookingTime = ((result.StartCookingTime.Value + result.SystemCookingTime.Value) - (result.OrderCookingCompletedTime ?? result.CookingFinishTime ?? DateTime.Now));
                result.TimeoutIndicator = result.WaitingCookingTime < TimeSpan.Zero;
            }

            // The balancer status comes from the kitchen order's own ProcessingStatus, not from
            // the item states that KitchenStatus uses.
            if (kitchenOrder != null)
            {
                result.BalancerStatus = GetBalancerStatusForKitchenOrder(kitchenOrder.ProcessingStatus);
            }

            // Pickup-cell data is read only when these settings are active; the stored value is
            // JSON in the CellsRoot shape.
            if (externalDataToShow.IsActive)
            {
                var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, externalDataToShow.ExternalDataKey);
                // Under active test settings, an order with no stored cell data is handled here if
                // its label is the one GetKitchenStatusName gives for Processed items. It gets a
                // generated single-cell record: num is the first table number, and cabinet_num
                // joins that number with the numeric order status. For example, table 7 and a
                // status value of 3 give "7-3".
                if (externalData == null && testExternalData?.IsActive == true && result.OrderStatus == "Приготовлено")
                {
                    PluginContext.Log.Info($"Trying to get external data for order {order.Number} with key {externalDataToShow.ExternalDataKey}");
                    var cellsRoot = new CellsRoot();
                    var cellList = new List<cells>();
                    var cell = new cells();
                    cell.num = order.Tables[0].Number.ToString();
                    cell.cabinet_num = string.Join("-", order.Tables[0].Number, (int)order.Status);
                    cellList.Add(cell);
                    cellsRoot.cells = cellList;

                    // The record is stored under the configured key with default credentials. The
                    // order is then reloaded and the data read back, so the parse below sees what
                    // the store holds. From here on, order refers to the reloaded instance.
                    var data = new ExternalDataItem(JsonConvert.SerializeObject(cellsRoot), true);
                    PluginContext.Operations.AddOrderExternalData(externalDataToShow.ExternalDataKey, data, order, PluginContext.Operations.GetDefaultCredentials());

                    order = PluginContext.Operations.TryGetOrderById(order.Id);
                    externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, externalDataToShow.ExternalDataKey);
                }

                // Blank or missing data leaves BoxNum and CabinetNum unset.
                if (!string.IsNullOrWhiteSpace(externalData))
                {
                    try
                    {
                        // Only the first cell is used. A malformed string lands in the catch, and
                        // so does an empty cells list, where [0] throws. The catch logs the error
                        // and leaves the box fields unset, and the record is still returned.
                        var cellsRoot = JsonConvert.DeserializeObject<CellsRoot>(externalData);
                        if (cellsRoot != null)
                        {
                            result.BoxNum = cellsRoot.cells?[0]?.num;
                            result.CabinetNum = cellsRoot.cells?[0]?.cabinet_num;
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"Cannot determine external data {externalData} for order {order.Number}: {ex.Message}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Json.NET writes these properties under their declared names, so the generated record
        /// uses the keys cells, num and cabinet_num.
        /// </summary>
        public class CellsRoot
        {
            public List<cells> cells { get; set; }
        }

        public class cells
        {
            /// <summary>
            /// num fills BoxNum and cabinet_num fills CabinetNum in the display record.
            /// </summary>
            public string num { get; set; }
            public string cabinet_num { get; set; }
        }

        private string GetBalancerStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            // Maps the kitchen order's overall state. Processing2, Processing3 and any unlisted
            // value fall to the default QUEUED, the same code as Idle, while Served gives
            // QUEUEDSERVED.
            switch (state)
            {
                case KitchenOrderProcessingStatus.Idle:
                    return "QUEUED";
                case KitchenOrderProcessingStatus.Processing1:
                    return "READY_FOR_COOKING";
                case KitchenOrderProcessingStatus.Processing4:
                    return "COOKING_4";
                case KitchenOrderProcessingStatus.Processed:
                    return "COMPLETED";
                case KitchenOrderProcessingStatus.Served:
                    return "QUEUEDSERVED";
                default:
                    return "QUEUED";
            }

        }

        /// <summary>
        /// Получить статус заказа заказа (курьера)
        /// </summary>
        /// <param name="deliveryOrder">Заказ</param>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <returns>Статус заказа</returns>
        private string GetDeliveryStatus(IDeliveryOrder deliveryOrder, IKitchenOrder kitchenOrder)
        {
            // Each listed status returns its own name, so the item-based checks below run only for
            // a value outside this list.
            switch (deliveryOrder.DeliveryStatus)
            {
                case DeliveryStatus.New:
                    return "New";
                case DeliveryStatus.Confirmed:
                    return "Confirmed";
                case DeliveryStatus.CookingStarted:
                    return "CookingStarted";
                case DeliveryStatus.CookingCompleted:
                    return "CookingCompleted";
                case DeliveryStatus.Packed:
                    return "Packed";
                case DeliveryStatus.Waiting:
                    return "Waiting";
                case DeliveryStatus.OnWay:
                    return "OnWay";
                case DeliveryStatus.Delivered:
                    return "Delivered";
                case DeliveryStatus.Closed:
                    return "Closed";
                case DeliveryStatus.Cancelled:
                    return "Cancelled";
                default:
                    break;
            }

            // These checks run on all items, deleted ones included. An empty item list passes the
            // first All test and yields Packed. Example: one Served and one Processed item fail
            // both All tests, have no processing or idle item, and end at Confirmed.
            if (kitchenOrder != null)
            {
                if (kitchenOrder.Items.All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                {
                    return "Packed";
                }
                else if (kitchenOrder.Items.All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed))
                {
                    return "CookingCompleted";
                }
                else if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing1 || x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing2
                || x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing3 || x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing4))
                {
                    return "CookingStarted";
                }
                else if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle))
                {
                    return "Confirmed";
                }
            }

            return "Confirmed";
        }

        /// <summary>
        /// Получить статус заказа на кухне
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <param name="workWithoutKitchen">Нужно проверять работу без кухни</param>
        /// <returns>Статус заказа</returns>
        private string GetKitchenStatus(IOrder order, IKitchenOrder kitchenOrder, bool workWithoutKitchen)
        {
            // A deleted order outranks any kitchen state. order must be non-null here, unlike in
            // the two-argument overload.
            if (order.Status == OrderStatus.Deleted)
            {
                return "Cancelled";
            }

            // Deleted kitchen items are dropped before the scan. Stages are checked from the most
            // advanced down, so the most advanced stage present wins: Processing2 beside
            // Processing4 gives Processing4. An Idle item next to a Processed one gives Idle,
            // because waiting work ranks above finished work.
            var kitchenOrderItems = kitchenOrder?.Items?.Where(x => !x.Deleted)?.ToList();
            if (kitchenOrderItems != null)
            {
                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing4))
                {
                    return "Processing4";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing3))
                {
                    return "Processing3";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing2))
                {
                    return "Processing2";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing1))
                {
                    return "Processing1";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle))
                {
                    return "Idle";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed))
                {
                    return "Processed";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                {
                    return "Served";
                }

                // Items that are all in states not listed above give Added.
                if (kitchenOrderItems.Any())
                {
                    return "Added";
                }
            }

            // Reached when there is no kitchen order or no non-deleted item, so the POS status
            // decides. A billed order counts as Processing1 only when workWithoutKitchen is set.
            if (order.Status == OrderStatus.Closed)
            {
                return "Served";
            }

            if (workWithoutKitchen && order.Status == OrderStatus.Bill)
            {
                return "Processing1";
            }

            return "Added";
        }

        /// <summary>
        /// Получить статус заказа (курьера)
        /// </summary>
        /// <param name="deliveryOrder">Заказ</param>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <returns>Информация для отображения</returns>
        private string GetDeliveryStatusName(IDeliveryOrder deliveryOrder, IKitchenOrder kitchenOrder)
        {
            // Cancelled gets the same label that GetKitchenStatusName shows for a deleted order.
            switch (deliveryOrder.DeliveryStatus)
            {
                case DeliveryStatus.New:
                    return "Новый";
                case DeliveryStatus.Confirmed:
                    return "Подтвержден";
                case DeliveryStatus.CookingStarted:
                    return "Готовится";
                case DeliveryStatus.CookingCompleted:
                    return "Приготовлен";
                case DeliveryStatus.Packed:
                    return "Собран";
                case DeliveryStatus.Waiting:
                    return "Ждёт отправку";
                case DeliveryStatus.OnWay:
                    return "В пути";
                case DeliveryStatus.Delivered:
                    return "Вручен";
                case DeliveryStatus.Closed:
                    return "Закрыт";
                case DeliveryStatus.Cancelled:
                    return "Удалено";
                default:
                    break;
            }

            // Mirrors the fallback in GetDeliveryStatus and must stay in step with it so that code
            // and label match.
            if (kitchenOrder != null)
            {
                if (kitchenOrder.Items.All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                {
                    return "Собран";
                }
                else if (kitchenOrder.Items.All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed))
                {
                    return "Приготовлен";
                }
                else if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing1 || x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing2
                || x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing3 || x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing4))
                {
                    return "Готовится";
                }
                else if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle))
                {
                    return "Подтвержден";
                }
            }

            return "Подтвержден";
        }

        /// <summary>
        /// Получить статус заказа на кухне
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <returns>Информация для отображения</returns>
        private string GetKitchenStatusName(IOrder order, IKitchenOrder kitchenOrder)
        {
            // Accepts a null order, so the kitchen-only MakeOrder can use it too. Unlike
            // GetKitchenStatus, it does not filter out deleted kitchen items, so a deleted item
            // can still set the label.
            if (order?.Status == OrderStatus.Deleted)
            {
                return "Удалено";
            }

            // Uses the same priority as GetKitchenStatus. Items only in unlisted states get the
            // same label as Idle rather than a separate one.
            if (kitchenOrder != null && kitchenOrder.Items != null)
            {
                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing4))
                {
                    return "Готовится 4";
                }

                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing3))
                {
                    return "Готовится 3";
                }

                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing2))
                {
                    return "Готовится 2";
                }

                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing1))
                {
                    return "Готовится";
                }

                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle))
                {
                    return "Пора готовить";
                }

                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed))
                {
                    return "Приготовлено";
                }

                if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                {
                    return "Подано";
                }


                if (kitchenOrder.Items.Any())
                {
                    return "Пора готовить";
                }
            }

            // Without usable items, a billed order is shown as cooking no matter how the kitchen
            // is set up, and any other open order gets the waiting label.
            if (order?.Status == OrderStatus.Closed)
            {
                return "Подано";
            }

            if (order?.Status == OrderStatus.Bill)
            {
                return "Готовится";
            }

            return "Ожидает";
        }

        /// <summary>
        /// Ключ заказа кухни в кэше заказов: его идентификатор.
        /// </summary>
        internal static Guid GetOrderKey(IKitchenOrder kitchenOrder) => kitchenOrder.Id;

        /// <summary>
        /// Статус заказа по блюдам заказа кухни, как его даёт MakeOrder.
        /// </summary>
        internal string GetKitchenStatusFromItems(IKitchenOrder kitchenOrder, IOrder baseOrder) => GetKitchenStatus(baseOrder, kitchenOrder);

        /// <summary>
        /// Метка готовности заказа кухни (KitchenStatusMapper.MapReadinessStatus) в том же порядке, что и
        /// GetKitchenStatus: готовящееся блюдо раньше ожидающего, ожидающее раньше готового.
        /// </summary>
        internal static string GetKitchenStatusDisplayFromItems(IKitchenOrder kitchenOrder, bool packedStatusOnCookingEnabled, IOrder baseOrder)
        {
            // A deleted base order returns the code Cancelled before any item is looked at;
            // baseOrder may be null.
            if (baseOrder?.Status == OrderStatus.Deleted)
            {
                return "Cancelled";
            }

            // Null and deleted items are skipped, and a missing kitchen order or item list gives
            // an empty set. Each remaining item is mapped through KitchenStatusMapper, which is
            // told whether the item has a completion time.
            var labels = (kitchenOrder?.Items ?? new IKitchenOrderCookingItem[0])
                .Where(x => x != null && !x.Deleted)
                .Select(x => KitchenStatusMapper.MapReadinessStatus(x.ProcessingStatus, packedStatusOnCookingEnabled, x.ProcessingCompleteTime != null))
                .ToList();
            // Returns the first label in this fixed priority list that any item produced. Example:
            // items mapped to the ready and waiting labels return the waiting one. With no items,
            // or only labels that are not in the list, the result is null.
            return new[] { KitchenStatusMapper.ReadinessCooking, KitchenStatusMapper.ReadinessWaiting, KitchenStatusMapper.ReadinessReady, KitchenStatusMapper.ReadinessIssuing, KitchenStatusMapper.ReadinessServed }
                .FirstOrDefault(labels.Contains);
        }

        /// <summary>
        /// Формирование информации заказа для отображения покупателям на экране внешнего дисплея
        /// </summary>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <returns>
        /// Информация для отображения
        /// </returns>
        internal Models.Order MakeOrder(IKitchenOrder kitchenOrder, bool logDebug)
        {
            // A null kitchen order gives a null result, so callers have to handle a missing
            // record.
            if (kitchenOrder == null)
            {
                PluginContext.Log.Warn("Make order failed. Kitchen order is null");
                return null;
            }

            // An empty BaseOrderId skips the lookup. A failed lookup also leaves order null, and
            // the record is then built from kitchen data alone.
            var order = kitchenOrder.BaseOrderId != Guid.Empty ? PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId) : null;

            // This line and the order dump below are logged whether or not logDebug is set.
            PluginContext.Log.Info($"kitchenOrder {kitchenOrder.Number} order {order?.Number} orderStatus {order?.Status} kitchenOrderStatus {kitchenOrder?.Items?.FirstOrDefault()?.ProcessingStatus}");

            if (order != null)
            {
                PluginContext.Log.Info("order " + JsonConvert.SerializeObject(order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            }
            else
            {
                PluginContext.Log.Warn($"Make order warning. Order not found for kitchen order {kitchenOrder.Number} with base order id {kitchenOrder.BaseOrderId}");
            }

            // Differs from the other overload in several ways. Id is the base order id, which is
            // Guid.Empty when unlinked, and StartCookingTime has no print-time or bill-time
            // fallback. SourceName and ExternalNumber fall back to the kitchen order.
            // KitchenStatus comes from the two-argument GetKitchenStatus, which treats a billed
            // order as Processing1 without any work-without-kitchen flag. No pickup-cell data is
            // read.
            var result = new Models.Order()
            {
                Id = kitchenOrder.BaseOrderId,
                Number = kitchenOrder.Number,
                KitchenStatus = GetKitchenStatus(order, kitchenOrder),
                KitchenStatusName = GetKitchenStatusName(order, kitchenOrder),
                TableNumber = order?.Tables?.FirstOrDefault()?.Number.ToString() ?? kitchenOrder.Table?.Number.ToString(),
                OrderStatus = GetKitchenStatusName(order, kitchenOrder),

                StartCookingTime = kitchenOrder?.Items?.OrderBy(x => x.Processing1BeginTime)?.FirstOrDefault(x => x.Processing1BeginTime.HasValue)?.Processing1BeginTime,

                OrderCookingCompletedTime = kitchenOrder?.Items != null && kitchenOrder.Items.All(x => x.ProcessingCompleteTime != null) ? kitchenOrder?.Items?.OrderBy(x => x.ProcessingCompleteTime)?.LastOrDefault(x => x.ProcessingCompleteTime != null)?.ProcessingCompleteTime : null,

                SystemCookingTime = kitchenOrder?.Items?.OrderBy(x => x.CookingTime)?.LastOrDefault(x => x.CookingTime != null)?.CookingTime,

                OrderServiceType = order?.OrderType?.OrderServiceType.ToString().ToLower() ?? OrderServiceTypes.DeliveryByCourier.ToString().ToLower(),
                SourceName = order?.OriginName ?? kitchenOrder.OriginName,

                ExternalNumber = order?.ExternalNumber ?? kitchenOrder.ExternalNumber,
            };

            // Same client lookup as in the other overload; the null-conditional skips it when the
            // base order is missing.
            if (order?.CustomerIds?.Count > 0)
            {
                var client = PluginContext.Operations.GetClientById(order.CustomerIds.First());
                result.ClientName = client.Name;
                result.ClientPhoneNumber = client.Phones?.OrderBy(x => !x.IsMain)?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Value))?.Value;
            }

            // A missing base order is not an IDeliveryOrder, so it takes the NONE branch.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (logDebug)
                {
                    PluginContext.Log.Info(JsonConvert.SerializeObject(deliveryOrder, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                }
                result.IsDelivery = true;
                result.DeliveryStatus = GetDeliveryStatus(deliveryOrder, kitchenOrder);
                result.DeliveryStatusName = GetDeliveryStatusName(deliveryOrder, kitchenOrder);
                result.CookingFinishTime = deliveryOrder.CookingFinishTime;

                if (!string.IsNullOrWhiteSpace(deliveryOrder.ClientName))
                {
                    result.ClientName = deliveryOrder.ClientName;
                }
                if (!string.IsNullOrWhiteSpace(deliveryOrder.Phone))
                {
                    result.ClientPhoneNumber = deliveryOrder.Phone;
                }

                result.CourierName = deliveryOrder.Courier?.Name;
                result.DeliveryEstimatedTime = deliveryOrder.PredictedDeliveryTime;
                result.DeliveryEstimatedDuration = deliveryOrder.ExpectedDuration;
                result.DeliverySentTime = deliveryOrder.SendTime;
                result.DeliveryOnWayTime = deliveryOrder.Duration;
                result.OrderDeliveredTime = deliveryOrder.ActualDeliverTime;
                result.ClientComment = deliveryOrder.Comment;
                result.DeliveryTimeSetByClient = deliveryOrder.ExpectedDeliverTime.Year > 2023 ? deliveryOrder.ExpectedDeliverTime : (DateTime?)null;

                result.OrderCancellationReason = deliveryOrder.CancelCause?.Name;
                result.OrderCancellationComment = deliveryOrder.CancelComment;
                result.OrderCancellationTime = deliveryOrder.CancelTime;
            }
            else
            {
                result.DeliveryStatus = "NONE";
            }

            // Same timing formula as the other overload. Because there is no fallback start time
            // here, this runs only once some kitchen item has a Processing1BeginTime.
            if (result.StartCookingTime != null && result.SystemCookingTime != null)
            {
                result.WaitingCookingTime = ((result.StartCookingTime.Value + result.SystemCookingTime.Value) - (result.OrderCookingCompletedTime ?? result.CookingFinishTime ?? DateTime.Now));
                result.TimeoutIndicator = result.WaitingCookingTime < TimeSpan.Zero;
            }

            // kitchenOrder is non-null by this point, so this block always runs; the kitchen order
            // dump is logged here rather than at the top.
            if (kitchenOrder != null)
            {
                if (logDebug)
                {
                    PluginContext.Log.Info("kitchenOrder " + JsonConvert.SerializeObject(kitchenOrder, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                }
                result.BalancerStatus = GetBalancerStatusForKitchenOrder(kitchenOrder.ProcessingStatus);
            }

            return result;
        }


        /// <summary>
        /// Получить статус заказа на кухне
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="kitchenOrder">Заказ на кухне</param>
        /// <returns>Статус заказа</returns>
        private string GetKitchenStatus(IOrder order, IKitchenOrder kitchenOrder)
        {
            // A null order is allowed: the Deleted, Closed and Bill tests simply fail, and the
            // method ends at Added.
            if (order?.Status == OrderStatus.Deleted)
            {
                return "Cancelled";
            }

            // Same item scan as the three-argument overload, with deleted items dropped first.
            var kitchenOrderItems = kitchenOrder?.Items?.Where(x => !x.Deleted)?.ToList();
            if (kitchenOrderItems != null)
            {
                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing4))
                {
                    return "Processing4";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing3))
                {
                    return "Processing3";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing2))
                {
                    return "Processing2";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processing1))
                {
                    return "Processing1";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle))
                {
                    return "Idle";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed))
                {
                    return "Processed";
                }

                if (kitchenOrderItems.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                {
                    return "Served";
                }


                if (kitchenOrderItems.Any())
                {
                    return "Added";
                }
            }

            if (order?.Status == OrderStatus.Closed)
            {
                return "Served";
            }

            // Here any billed order without usable items counts as Processing1; the three-argument
            // overload also requires workWithoutKitchen for this.
            if (order?.Status == OrderStatus.Bill)
            {
                return "Processing1";
            }

            return "Added";
        }
    }
}
