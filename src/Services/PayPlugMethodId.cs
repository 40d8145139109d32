using System.Linq;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services
{
    /// <summary>
    /// Payment-method identifiers for the PayPlug API's <c>payment_method</c> parameter. Provider names are
    /// the API's method names (lower-case). <c>null</c> / empty means the buyer chooses on PayPlug's hosted
    /// payment page — no <c>payment_method</c> is sent.
    /// </summary>
    public static class PayPlugMethodId
    {
        public const string Card = "card";                                 // CB / VISA / Mastercard — standard flow
        public const string SavedCard = "saved_card";                      // customer's saved card
        public const string AmericanExpress = "american_express";
        public const string Bancontact = "bancontact";
        public const string Ideal = "ideal";
        public const string MyBank = "mybank";
        public const string Satispay = "satispay";
        public const string Scalapay = "scalapay";
        public const string Wero = "wero";
        public const string OneyX3WithFees = "oney_x3_with_fees";          // Oney 3x/4x
        public const string OneyX4WithFees = "oney_x4_with_fees";
        public const string OneyX3WithoutFees = "oney_x3_without_fees";
        public const string OneyX4WithoutFees = "oney_x4_without_fees";

        /// <summary>Every known payment-method id (excluding the saved-card marker).</summary>
        public static readonly string[] All =
        {
            Card, AmericanExpress, Bancontact, Ideal, MyBank, Satispay, Scalapay, Wero,
            OneyX3WithFees, OneyX4WithFees, OneyX3WithoutFees, OneyX4WithoutFees,
        };

        /// <summary>True when the id is one we know how to send to the API (incl. the saved-card marker).</summary>
        public static bool IsKnown(string id) => All.Any(m => PayPlugPaymentStatus.Is(id, m)) || IsSavedCard(id);

        /// <summary>True when the id goes through the standard card flow.</summary>
        public static bool IsCard(string id) => PayPlugPaymentStatus.Is(id, Card);

        /// <summary>True when the id pays with a saved card.</summary>
        public static bool IsSavedCard(string id) => PayPlugPaymentStatus.Is(id, SavedCard);

        /// <summary>True when the id is an Oney deferred-installment method.</summary>
        public static bool IsOney(string id) => !string.IsNullOrWhiteSpace(id) && id.StartsWith("oney_", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>True when the id is any alternative method other than the standard card flow and saved card.</summary>
        public static bool IsAlternative(string id) => !string.IsNullOrWhiteSpace(id) && !IsCard(id) && !IsSavedCard(id);

        /// <summary>True when the payment may be deferred (authorised now, captured later) — the hosted page or the card flow.</summary>
        public static bool SupportsDeferred(string id) => string.IsNullOrWhiteSpace(id) || IsCard(id) || IsSavedCard(id);

        /// <summary>The value to send for <c>payment_method</c>, or <c>null</c> for the hosted page / standard card flow.</summary>
        public static string ToApiMethod(string id) => IsAlternative(id) ? id.Trim().ToLowerInvariant() : null;

        /// <summary>The catalogue key holding the method's display name.</summary>
        public static string NameResourceKey(string id) => "Plugins.MelveVo.PayPlugPayment.PaymentMethod." + (id ?? "").Trim().ToLowerInvariant();

        /// <summary>The catalogue key holding the method's checkout-page hint.</summary>
        public static string HintResourceKey(string id) => "Plugins.MelveVo.PayPlugPayment.PaymentMethod." + (id ?? "").Trim().ToLowerInvariant() + ".Hint";
    }
}
