using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Contains the JSON notification body sent by Payplug.
/// </summary>
public class PayPlugNotificationBody
{
    /// <summary>
    /// Gets or sets the notification identifier.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the JSON object type.
    /// </summary>
    [JsonProperty("object")]
    public string Object { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the method is in live mode.
    /// </summary>
    [JsonProperty("is_live")]
    public bool? IsLive { get; set; }

    /// <summary>
    /// Gets or sets the payment identifier.
    /// </summary>
    [JsonProperty("payment_id")]
    public string PaymentId { get; set; }
}
