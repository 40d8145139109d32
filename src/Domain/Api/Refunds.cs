/*
 * Models a refund as returned by the gateway and the body sent to create one. Refund dates and
 * amounts reuse PayPlugPayment.ToUtc and PayPlugMoney.FromCents, so they follow the same rules as
 * payments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api
{
    /// <summary>
    /// Represents the PayPlug "Refund" object.
    /// </summary>
    public class PayPlugRefund
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("object")]
        public string Object { get; set; }

        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }

        [JsonProperty("is_live")]
        public bool? IsLive { get; set; }

        [JsonProperty("amount")]
        public long? Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        // Timestamps are unix epoch (seconds).
        [JsonProperty("created_at")]
        public long? CreatedAt { get; set; }

        /// <summary>
        /// Held as a raw token with no parsing helper here, unlike the payment model.
        /// </summary>
        [JsonProperty("metadata")]
        public JToken Metadata { get; set; }

        [JsonIgnore]
        public DateTime? CreatedAtUtc => PayPlugPayment.ToUtc(CreatedAt);

        /// <summary>
        /// A missing amount reads as zero cents.
        /// </summary>
        [JsonIgnore]
        public decimal AmountDecimal => PayPlugMoney.FromCents(Amount ?? 0);
    }

    /// <summary>
    /// Payload used when creating a refund through the PayPlug API.
    /// </summary>
    public class PayPlugCreateRefundRequest
    {
        /// <summary>
        /// Null fields are omitted from the request body, so leaving both Amount and Metadata unset
        /// sends an empty JSON object.
        /// </summary>
        [JsonProperty("amount", NullValueHandling = NullValueHandling.Ignore)]
        public long? Amount { get; set; }

        [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Metadata { get; set; }
    }
}
