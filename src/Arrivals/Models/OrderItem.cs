/*
 * Immutable line of an order holding a name, the amount as text, an optional price, a nesting
 * depth and a status. Two constructors cover numeric amounts and amounts that are already
 * formatted.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class OrderItem
    {
        public OrderItem(string name, decimal? amount = null, Price price = null, int depth = 0, string status = null,
            string statusText = null)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            // A decimal amount is turned into text using the current culture, so 1.5 may become
            // "1,5". A null amount stays null.
            this.Amount = amount?.ToString();
            this.Price = price;
            this.Depth = depth;
            this.Status = status;
            this.StatusText = statusText;
        }

        public OrderItem(string name, string amount)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Amount = amount;
            this.Price = null;
            // This constructor fixes Depth at 1, while the other constructor defaults it to 0.
            // Price and both status fields are left null.
            this.Depth = 1;
            this.Status = null;
            this.StatusText = null;
        }

        public string Name { get; }
        public string Amount { get; }
        public Price Price { get; }
        public int Depth { get; }
        public string Status { get; }
        public string StatusText { get; }
    }
}
