/*
 * Immutable price kept as a plain value string and a string that includes the currency.
 */
using System;

namespace Brarovo.Front.Api.Arrivals.Models
{
    public class Price
    {
        public Price(string value, string valueWithCurrency)
        {
            // Only the currency form is required; Value may be null.
            if (valueWithCurrency == null) throw new ArgumentNullException(nameof(valueWithCurrency));
            this.Value = value;
            this.ValueWithCurrency = valueWithCurrency;
        }

        public string Value { get; }
        public string ValueWithCurrency { get; }
    }
}
