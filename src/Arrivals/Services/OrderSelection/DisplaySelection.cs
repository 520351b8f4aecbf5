/*
 * Runs one selection pass for a display. Every area and popup UUID gets an empty list up front,
 * then each order is decided once and added to the lists named by its decision. Decisions holds
 * every non-null order in input order, hidden ones included, and DisplayOrderLog diffs that list.
 * Orders holds only the shown orders.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Arrivals.Models;

namespace Brarovo.Front.Api.Arrivals.Services.OrderSelection
{
    /// <summary>
    /// Результат одного прохода отбора для дисплея: показанные заказы и их разбивка
    /// по UUID областей и попапов, в которые заказ попал.
    /// Ключи групп берутся из настроек области и попапа: область с пустым набором заказов
    /// все равно получает группу — дисплей на ней покажет пустой список.
    /// </summary>
    public sealed class DisplaySelection
    {
        public List<Order> Orders { get; } = new List<Order>();

        public Dictionary<string, List<Order>> Areas { get; } = new Dictionary<string, List<Order>>();

        public Dictionary<string, List<Order>> Popups { get; } = new Dictionary<string, List<Order>>();

        public List<KeyValuePair<Order, OrderDecision>> Decisions { get; } =
            new List<KeyValuePair<Order, OrderDecision>>();

        internal static DisplaySelection Build(ScreenSettingsRequest display, IEnumerable<Order> orders)
        {
            var selection = new DisplaySelection();
            AddKeys(selection.Areas, display.Areas);
            AddKeys(selection.Popups, display.Popups);
            foreach (var order in orders ?? new List<Order>())
            {
                if (order == null)
                {
                    continue;
                }

                var decision = ScreenOrderSelector.Decide(display, order, order.KitchenStatus, order.BalancerStatus);
                selection.Decisions.Add(new KeyValuePair<Order, OrderDecision>(order, decision));
                // Lists keep input order, and one order can land in several areas and popups.
                decision.Areas.ForEach(uuid => selection.Areas[uuid].Add(order));
                decision.Popups.ForEach(uuid => selection.Popups[uuid].Add(order));
                if (decision.IsShown)
                {
                    selection.Orders.Add(order);
                }
            }

            return selection;
        }

        private static void AddKeys(Dictionary<string, List<Order>> target, List<ElementFilter> elements)
        {
            foreach (var element in elements ?? new List<ElementFilter>())
            {
                // Elements with a null or empty Uuid get no list, and a repeated Uuid keeps its
                // first list.
                if (!string.IsNullOrEmpty(element?.Uuid) && !target.ContainsKey(element.Uuid))
                {
                    target[element.Uuid] = new List<Order>();
                }
            }
        }
    }
}
