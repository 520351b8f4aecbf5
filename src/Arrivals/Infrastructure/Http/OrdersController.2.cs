/*
 * Returns the arrivals screen's order list over HTTP, optionally narrowed to one display through
 * the screen settings store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.Arrivals.Models;
using Brarovo.Front.Api.Arrivals.Services;

namespace Brarovo.Front.Api.Arrivals.Infrastructure.Http
{
    public class OrdersController : ControllerBase
    {
        private readonly ArrivalsScreen customerScreen;
        private readonly ScreenSettingsStore screenSettingsStore;

        public OrdersController(ArrivalsScreen customerScreen, ScreenSettingsStore screenSettingsStore)
        {
            this.customerScreen = customerScreen ?? throw new ArgumentNullException(nameof(customerScreen));
            this.screenSettingsStore = screenSettingsStore ?? throw new ArgumentNullException(nameof(screenSettingsStore));
        }

        /// <summary>
        /// Returns orders for static customer screen page.
        /// </summary>
        /// <param name="displayId">Screen display id from query string.</param>
        [HttpGet]
        public IActionResult GetOrders([FromQuery] string displayId)
        {
            // Without a display id, every order is returned and the Areas field is left out of the
            // response.
            if (string.IsNullOrWhiteSpace(displayId))
                return Ok(new
                {
                    Done   = customerScreen.Orders ?? new List<Order>()
                });
            // A null order list is treated as empty in both branches.
            var done = customerScreen.Orders ?? new List<Order>();
            // Each order is kept only when the store reports it visible on this display.
            var filteredDone = done.Where(o=>screenSettingsStore.OrderVisibleOnScreen(displayId, o)).ToList();
            // Areas are built from the full list rather than from filteredDone.
            var filteredAreaCounters = screenSettingsStore.GetAreaOrders(displayId, done);
            return Ok(new
            {
                Done   = filteredDone,
                Areas  = filteredAreaCounters
            });
        }
    }
}
