using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Contains payload used to patch an existing Payplug payment.
/// </summary>
public class PayPlugPatchPaymentRequest
{
    /// <summary>
    /// Gets or sets a value indicating whether to capture an authorized payment.
    /// </summary>
    [JsonProperty("captured", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Captured { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to abort an authorized payment.
    /// </summary>
    [JsonProperty("aborted", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Aborted { get; set; }
}
