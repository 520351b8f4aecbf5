using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services
{
    /// <summary>
    /// Дедупликация списков заказов экрана по Guid (защита от гонки между пересчётом и инкрементальной доливкой).
    /// </summary>
    internal static class ScreenOrderList
    {
        /// <summary>
        /// Заказы экрана, кроме пустых и тех, чьи Id есть в <paramref name="changedOrderIds"/>,
        /// плюс заказы из <paramref name="updatedOrders"/>.
        /// </summary>
        internal static List<Order> MergeChangedOrders(
            IEnumerable<Order> screenOrders,
            ICollection<Guid> changedOrderIds,
            IEnumerable<Order> updatedOrders)
        {
            var result = (screenOrders ?? Enumerable.Empty<Order>())
                .Where(order => order != null && !changedOrderIds.Contains(order.Id))
                .ToList();
            result.AddRange(updatedOrders);
            return result;
        }

        /// <summary>
        /// Схлопывает заказы с одинаковым Id (первое вхождение побеждает). Заказы с Guid.Empty не трогает.
        /// При найденных дублях пишет предупреждение в лог — это признак race condition.
        /// </summary>
        internal static List<Order> DeduplicateById(IEnumerable<Order> orders, string source)
        {
            var orderList = orders.ToList();

            var duplicateGroups = orderList
                .Where(order => order.Id != Guid.Empty)
                .GroupBy(order => order.Id)
                .ToList();

            var duplicates = duplicateGroups.Where(group => group.Count() > 1).ToList();

            if (duplicates.Count > 0)
            {
                PluginContext.Log.Warn(
                    $"[dedup] {source}: dropped duplicate entries for {duplicates.Count} keys: " +
                    string.Join(", ", duplicates.Select(group =>
                        $"key={group.Key} x{group.Count()} ({string.Join("/", group.Select(order => $"#{order.Number} {order.KitchenStatus}"))})")));
            }

            var result = duplicateGroups.Select(group => group.First()).ToList();
            result.AddRange(orderList.Where(order => order.Id == Guid.Empty));
            return result;
        }
    }
}
