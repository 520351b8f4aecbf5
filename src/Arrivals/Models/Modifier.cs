/*
 * Immutable modifier whose name, price and amount are fixed once in the constructor.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class Modifier
    {
        public Modifier(string name, decimal price, decimal amount)
        {
            // A null name throws; price and amount accept any decimal, including zero or negative
            // values.
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Price = price;
            this.Amount = amount;
        }

        public string Name { get; }
        public decimal Price { get; }
        public decimal Amount { get; }
    }
}
