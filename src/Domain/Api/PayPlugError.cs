using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Contains Payplug API error payload.
/// </summary>
public class PayPlugError
{
    /// <summary>
    /// Gets or sets the JSON object type.
    /// </summary>
    [JsonProperty("object")]
    public string Object { get; set; }

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    [JsonProperty("message")]
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the Payplug error identifier.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets error details.
    /// The API may return an array, object or scalar value depending on the error type.
    /// </summary>
    [JsonProperty("details")]
    public JToken Details { get; set; }
}
