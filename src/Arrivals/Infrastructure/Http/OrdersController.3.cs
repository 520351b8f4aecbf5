/*
 * Serves the orders held by the shared arrivals screen: either all of them, or only those a given
 * display should show, together with that display's orders grouped by area from the screen
 * settings store.
 */
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class OrdersController : ControllerBase
    {
        private readonly ArrivalsScreen customerScreen;
        private readonly ScreenSettingsStore screenSettingsStore;

        public OrdersController( ArrivalsScreen customerScreen, ScreenSettingsStore screenSettingsStore )
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.screenSettingsStore = screenSettingsStore ?? throw new ArgumentNullException(nameof(screenSettingsStore));
        }

        [HttpGet]
        public IActionResult GetOrders( [FromQuery] string displayId )
        {
            // A missing or blank displayId returns every order and no areaOrders key at all, and a
            // null Orders list becomes an empty array.
            if (string.IsNullOrWhiteSpace(displayId)) {
                // Без displayId вернем все заказы
                return Ok(new { orders = customerScreen.Orders ?? new List<Order>() });
            }

            // Фильтруем заказы, видимые на экране, и отдаем их вместе с заказами, сгруппированными по областям.
            var allOrders = customerScreen.Orders ?? new List<Order>();
            var orders = allOrders
                .Where(o => screenSettingsStore.OrderVisibleOnScreen(displayId, o))
                .ToList();
            // Area grouping is given the full order list, not the visibility-filtered one, so the
            // settings store decides area membership on its own.
            var areaOrders = screenSettingsStore.GetAreaOrders(displayId, allOrders);
            return Ok(new { orders = orders, areaOrders = areaOrders });
        }
    }
}
