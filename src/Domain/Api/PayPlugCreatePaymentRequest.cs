using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Contains payload sent to create a Payplug payment.
/// </summary>
public class PayPlugCreatePaymentRequest
{
    /// <summary>
    /// Gets or sets the amount in the smallest currency unit.
    /// </summary>
    [JsonProperty("amount", NullValueHandling = NullValueHandling.Ignore)]
    public long? Amount { get; set; }

    /// <summary>
    /// Gets or sets the authorized amount in the smallest currency unit.
    /// </summary>
    [JsonProperty("authorized_amount", NullValueHandling = NullValueHandling.Ignore)]
    public long? AuthorizedAmount { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether amount is captured automatically.
    /// </summary>
    [JsonProperty("auto_capture", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AutoCapture { get; set; }

    /// <summary>
    /// Gets or sets the ISO 4217 currency code.
    /// </summary>
    [JsonProperty("currency")]
    public string Currency { get; set; }

    /// <summary>
    /// Gets or sets the free description.
    /// </summary>
    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the billing address.
    /// </summary>
    [JsonProperty("billing", NullValueHandling = NullValueHandling.Ignore)]
    public PayPlugAddress Billing { get; set; }

    /// <summary>
    /// Gets or sets the shipping address.
    /// </summary>
    [JsonProperty("shipping", NullValueHandling = NullValueHandling.Ignore)]
    public PayPlugAddress Shipping { get; set; }

    /// <summary>
    /// Gets or sets hosted page URL configuration.
    /// </summary>
    [JsonProperty("hosted_payment", NullValueHandling = NullValueHandling.Ignore)]
    public PayPlugHostedPayment HostedPayment { get; set; }

    /// <summary>
    /// Gets or sets the notification URL.
    /// </summary>
    [JsonProperty("notification_url", NullValueHandling = NullValueHandling.Ignore)]
    public string NotificationUrl { get; set; }

    /// <summary>
    /// Gets or sets custom metadata.
    /// </summary>
    [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
    public JObject Metadata { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether 3DS is forced.
    /// </summary>
    [JsonProperty("force_3ds", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Force3ds { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether saved cards are allowed.
    /// </summary>
    [JsonProperty("allow_save_card", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AllowSaveCard { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the card should be saved.
    /// </summary>
    [JsonProperty("save_card", NullValueHandling = NullValueHandling.Ignore)]
    public bool? SaveCard { get; set; }

    /// <summary>
    /// Gets or sets the selected payment method.
    /// </summary>
    [JsonProperty("payment_method", NullValueHandling = NullValueHandling.Ignore)]
    public string PaymentMethod { get; set; }

    /// <summary>
    /// Gets or sets the payment initiator.
    /// </summary>
    [JsonProperty("initiator", NullValueHandling = NullValueHandling.Ignore)]
    public string Initiator { get; set; }

    /// <summary>
    /// Gets or sets the integration type.
    /// </summary>
    [JsonProperty("integration", NullValueHandling = NullValueHandling.Ignore)]
    public string Integration { get; set; }

    /// <summary>
    /// Gets or sets extended context data.
    /// </summary>
    [JsonProperty("payment_context", NullValueHandling = NullValueHandling.Ignore)]
    public PayPlugPaymentContext PaymentContext { get; set; }
}
