/*
 * Models the gateway's payment JSON for Newtonsoft.Json. PayPlugPayment is the root object and
 * nests the card, authorization, hosted page, notification, failure and address objects. Loosely
 * typed fields such as metadata and payment_method are kept as JToken. Nullable properties let
 * absent fields deserialize as null rather than as zero or false. JsonIgnore helpers derive values
 * from the raw fields: ToUtc is shared with the authorization and refund models, and the amount
 * helpers pass cents to PayPlugMoney.FromCents. PayPlugPaymentContext and PayPlugCartItem describe
 * a cart as a list of items.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api
{
    /// <summary>
    /// Represents the PayPlug "Payment" object (https://developers.payplug.com).
    /// </summary>
    public class PayPlugPayment
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("object")]
        public string Object { get; set; }

        [JsonProperty("is_live")]
        public bool? IsLive { get; set; }

        // Amounts in PayPlug are expressed in the smallest unit of the
        // specified currency (i.e. cents).
        [JsonProperty("amount")]
        public long? Amount { get; set; }

        [JsonProperty("amount_refunded")]
        public long? AmountRefunded { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        // Timestamps are unix epoch (seconds).
        [JsonProperty("created_at")]
        public long? CreatedAt { get; set; }

        [JsonProperty("paid_at")]
        public long? PaidAt { get; set; }

        [JsonProperty("refundable_after")]
        public long? RefundableAfter { get; set; }

        [JsonProperty("refundable_until")]
        public long? RefundableUntil { get; set; }

        [JsonProperty("is_paid")]
        public bool? IsPaid { get; set; }

        [JsonProperty("is_refunded")]
        public bool? IsRefunded { get; set; }

        [JsonProperty("is_3ds")]
        public bool? Is3ds { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Kept as a raw token because it may arrive either as a JSON object or as a string holding
        /// JSON, so read it through GetMetadataObject or GetMetadata rather than directly.
        /// </summary>
        [JsonProperty("metadata")]
        public JToken Metadata { get; set; }

        [JsonProperty("billing")]
        public PayPlugAddress Billing { get; set; }

        [JsonProperty("shipping")]
        public PayPlugAddress Shipping { get; set; }

        [JsonProperty("hosted_payment")]
        public PayPlugHostedPayment HostedPayment { get; set; }

        [JsonProperty("notification")]
        public PayPlugNotificationInfo Notification { get; set; }

        [JsonProperty("failure")]
        public PayPlugFailure Failure { get; set; }

        [JsonProperty("card")]
        public PayPlugCard Card { get; set; }

        [JsonProperty("authorization")]
        public PayPlugAuthorization Authorization { get; set; }

        /// <summary>
        /// Kept as a raw token because the value may be a bare string or an object carrying type
        /// and is_pending; PaymentMethodType and IsPending read both shapes.
        /// </summary>
        [JsonProperty("payment_method")]
        public JToken PaymentMethod { get; set; }

        [JsonProperty("installment_plan_id")]
        public string InstallmentPlanId { get; set; }

        [JsonProperty("save_card")]
        public bool? SaveCard { get; set; }

        [JsonProperty("allow_save_card")]
        public bool? AllowSaveCard { get; set; }

        [JsonProperty("integration")]
        public string Integration { get; set; }

        #region Helpers

        /// <summary>
        /// Null when the hosted_payment block is absent, through the null-conditional access.
        /// </summary>
        [JsonIgnore]
        public string PaymentUrl => HostedPayment?.PaymentUrl;

        /// <summary>
        /// Returns the PayPlug payment method type for this payment.
        /// </summary>
        [JsonIgnore]
        public string PaymentMethodType
        {
            // A string token is itself the type, while an object yields its type member only when
            // that member is a string. So {"type": 5} gives null, as do arrays, numbers and JSON
            // null.
            get
            {
                if (PaymentMethod == null || PaymentMethod.Type == JTokenType.Null)
                    return null;

                if (PaymentMethod.Type == JTokenType.String)
                    return PaymentMethod.Value<string>();

                if (PaymentMethod.Type == JTokenType.Object)
                {
                    var type = PaymentMethod["type"];
                    return (type != null && type.Type == JTokenType.String) ? type.Value<string>() : null;
                }

                return null;
            }
        }

        /// <summary>
        /// Indicates whether the payment method reports the payment as pending.
        /// </summary>
        [JsonIgnore]
        public bool IsPending
        {
            // True only for a JSON boolean true under is_pending; the string "true", a missing key
            // or a payment_method that is not an object all give false.
            get
            {
                if (PaymentMethod == null || PaymentMethod.Type != JTokenType.Object)
                    return false;

                var isPending = PaymentMethod["is_pending"];
                return isPending != null && isPending.Type == JTokenType.Boolean && isPending.Value<bool>();
            }
        }

        /// <summary>
        /// Indicates whether the payment has been authorized.
        /// </summary>
        [JsonIgnore]
        public bool IsAuthorized => Authorization != null && Authorization.AuthorizedAt.HasValue && Authorization.AuthorizedAt.Value > 0;

        [JsonIgnore]
        public DateTime? CreatedAtUtc => ToUtc(CreatedAt);

        [JsonIgnore]
        public DateTime? PaidAtUtc => ToUtc(PaidAt);

        /// <summary>
        /// A missing is_live counts as test, so only an explicit true reports live.
        /// </summary>
        [JsonIgnore]
        public string Mode => (IsLive ?? false) ? "live" : "test";

        /// <summary>
        /// Falls back from amount to the authorized amount and then to 0 cents, so a payment
        /// without an amount of its own still reports its authorized sum.
        /// </summary>
        [JsonIgnore]
        public decimal AmountDecimal => PayPlugMoney.FromCents(Amount ?? Authorization?.AuthorizedAmount ?? 0);

        /// <summary>
        /// A missing amount_refunded is treated as nothing refunded.
        /// </summary>
        [JsonIgnore]
        public decimal AmountRefundedDecimal => PayPlugMoney.FromCents(AmountRefunded ?? 0);

        /// <summary>
        /// Null, zero and negative inputs give null, so an unset timestamp sent as 0 is not shown
        /// as the epoch; 60 gives one minute past the epoch in UTC. Values larger than
        /// DateTimeOffset can hold make FromUnixTimeSeconds throw, and the catch turns that into
        /// null instead of failing the caller.
        /// </summary>
        public static DateTime? ToUtc(long? unixSeconds)
        {
            if (!unixSeconds.HasValue || unixSeconds.Value <= 0)
                return null;

            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value).UtcDateTime;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up one key in the parsed metadata and returns null when the metadata is missing or
        /// unreadable, the key is absent, or its value is JSON null. Strings come back unquoted;
        /// other values are rendered with ToString, so the number 42 gives "42" and a nested object
        /// gives its JSON text.
        /// </summary>
        public string GetMetadata(string key)
        {
            var metadata = GetMetadataObject();
            if (metadata == null)
                return null;

            var token = metadata[key];
            if (token == null || token.Type == JTokenType.Null)
                return null;

            return token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
        }

        /// <summary>
        /// Accepts metadata as an object, returned as the same instance so changes to it also
        /// change Metadata. It also accepts a string holding JSON, which is parsed into a new
        /// object on every call. Blank strings, text that does not parse as an object, and any
        /// other token type give null.
        /// </summary>
        public JObject GetMetadataObject()
        {
            if (Metadata == null || Metadata.Type == JTokenType.Null)
                return null;

            if (Metadata.Type == JTokenType.Object)
                return (JObject)Metadata;

            if (Metadata.Type == JTokenType.String)
            {
                var raw = Metadata.Value<string>();
                if (string.IsNullOrWhiteSpace(raw))
                    return null;

                try
                {
                    return JObject.Parse(raw);
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        #endregion
    }

    /// <summary>
    /// Card details returned by PayPlug for card based payments.
    /// </summary>
    public class PayPlugCard
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("last4")]
        public string Last4 { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("exp_month")]
        public int? ExpMonth { get; set; }

        [JsonProperty("exp_year")]
        public int? ExpYear { get; set; }

        /// <summary>
        /// True when either last4 or brand has text; an expiry date alone does not count.
        /// </summary>
        [JsonIgnore]
        public bool HasData => !string.IsNullOrWhiteSpace(Last4) || !string.IsNullOrWhiteSpace(Brand);

        [JsonIgnore]
        public string Display
        {
            // Joins brand, masked last four digits and expiry, skipping each missing part and
            // trimming stray spaces. With no brand, last4 "4242", month 3 and year 30 it gives
            // "•••• 4242 (03/30)". Expiry is shown only when both month and year are set, with the
            // month padded to two digits; with nothing set the result is empty.
            get
            {
                var display = string.IsNullOrWhiteSpace(Brand) ? "" : Brand + " ";

                if (!string.IsNullOrWhiteSpace(Last4))
                    display += "•••• " + Last4;

                if (ExpMonth.HasValue && ExpYear.HasValue)
                    display += $" ({ExpMonth.Value:00}/{ExpYear.Value})";

                return display.Trim();
            }
        }
    }

    /// <summary>
    /// Failure information returned by PayPlug when a payment fails.
    /// </summary>
    public class PayPlugFailure
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Authorization details of a PayPlug payment.
    /// </summary>
    public class PayPlugAuthorization
    {
        /// <summary>
        /// Amount in cents, used by PayPlugPayment.AmountDecimal when the payment carries no amount
        /// of its own.
        /// </summary>
        [JsonProperty("authorized_amount")]
        public long? AuthorizedAmount { get; set; }

        /// <summary>
        /// Unix seconds; only a value above zero makes PayPlugPayment.IsAuthorized true.
        /// </summary>
        [JsonProperty("authorized_at")]
        public long? AuthorizedAt { get; set; }

        [JsonProperty("expires_at")]
        public long? ExpiresAt { get; set; }

        [JsonIgnore]
        public DateTime? AuthorizedAtUtc => PayPlugPayment.ToUtc(AuthorizedAt);

        [JsonIgnore]
        public DateTime? ExpiresAtUtc => PayPlugPayment.ToUtc(ExpiresAt);
    }

    /// <summary>
    /// Hosted payment page details of a PayPlug payment.
    /// </summary>
    public class PayPlugHostedPayment
    {
        /// <summary>
        /// Null members of this block are left out when serialized, so an object built for output
        /// carries only the fields that were set.
        /// </summary>
        [JsonProperty("payment_url", NullValueHandling = NullValueHandling.Ignore)]
        public string PaymentUrl { get; set; }

        [JsonProperty("return_url", NullValueHandling = NullValueHandling.Ignore)]
        public string ReturnUrl { get; set; }

        [JsonProperty("cancel_url", NullValueHandling = NullValueHandling.Ignore)]
        public string CancelUrl { get; set; }

        [JsonProperty("paid_at", NullValueHandling = NullValueHandling.Ignore)]
        public long? PaidAt { get; set; }

        [JsonProperty("sent_by", NullValueHandling = NullValueHandling.Ignore)]
        public string SentBy { get; set; }
    }

    /// <summary>
    /// Notification webhook details of a PayPlug payment.
    /// </summary>
    public class PayPlugNotificationInfo
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("response_code")]
        public int? ResponseCode { get; set; }
    }

    /// <summary>
    /// Payment context which describes the items being paid.
    /// </summary>
    public class PayPlugPaymentContext
    {
        /// <summary>
        /// Starts with an empty cart so items can be added at once and serialization writes an
        /// empty array rather than null. A payload whose cart is null still replaces the list with
        /// null.
        /// </summary>
        public PayPlugPaymentContext()
        {
            Cart = new List<PayPlugCartItem>();
        }

        [JsonProperty("cart")]
        public List<PayPlugCartItem> Cart { get; set; }
    }

    public class PayPlugCartItem
    {
        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("expected_delivery_date")]
        public string ExpectedDeliveryDate { get; set; }

        [JsonProperty("delivery_label")]
        public string DeliveryLabel { get; set; }

        [JsonProperty("delivery_type")]
        public string DeliveryType { get; set; }

        [JsonProperty("merchant_item_id")]
        public string MerchantItemId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Unlike the payment model these values are non-nullable, so Price, Quantity and
        /// TotalAmount are always written and read as 0 when absent from the JSON.
        /// </summary>
        [JsonProperty("price")]
        public long Price { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("total_amount")]
        public long TotalAmount { get; set; }
    }
}
