/*
 * Serves the current orders to a display. With a display id, ScreenOrderSelector narrows the
 * orders and adds areas, and the selection is written to DisplayOrderLog. With a blank id, or when
 * the selector returns null, every order is returned without areas and nothing is logged.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;
using Brarovo.Front.Api.Arrivals.Services.OrderSelection;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class OrdersController : ControllerBase
    {
        private readonly ArrivalsScreen customerScreen;
        private readonly ScreenOrderSelector orderSelector;
        private readonly DisplayOrderLog displayOrderLog;

        public OrdersController(ArrivalsScreen customerScreen, ScreenOrderSelector orderSelector, DisplayOrderLog displayOrderLog)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.orderSelector = orderSelector ?? throw new ArgumentNullException(nameof(orderSelector));
            this.displayOrderLog = displayOrderLog ?? throw new ArgumentNullException(nameof(displayOrderLog));
        }

        [HttpGet]
        public IActionResult GetOrders([FromQuery] string displayId)
        {
            // A null order list from the screen becomes empty, so the response always contains an
            // Orders list.
            var allOrders = customerScreen.Orders ?? new List<Order>();

            DisplaySelection sel = null;
            if (!string.IsNullOrWhiteSpace(displayId))
            {
                sel = orderSelector.Select(displayId, allOrders);
            }

            // This branch is reached both for a blank displayId, where selection is skipped, and
            // for a null selection.
            if (sel == null)
            {
                return Ok(new OrdersResponse { Orders = allOrders });
            }

            displayOrderLog.Write(displayId, sel);
            return Ok(new OrdersResponse { Orders = sel.Orders, Areas = sel.Areas });
        }

    }
}
