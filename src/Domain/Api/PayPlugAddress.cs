using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Contains postal address structure for Payplug payments and orders.
/// </summary>
public class PayPlugAddress
{
    /// <summary>
    /// Gets or sets the civil title.
    /// </summary>
    [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets the first name.
    /// </summary>
    [JsonProperty("first_name", NullValueHandling = NullValueHandling.Ignore)]
    public string FirstName { get; set; }

    /// <summary>
    /// Gets or sets the last name.
    /// </summary>
    [JsonProperty("last_name", NullValueHandling = NullValueHandling.Ignore)]
    public string LastName { get; set; }

    /// <summary>
    /// Gets or sets the email address.
    /// </summary>
    [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the mobile phone in E.164 format.
    /// </summary>
    [JsonProperty("mobile_phone_number", NullValueHandling = NullValueHandling.Ignore)]
    public string MobilePhoneNumber { get; set; }

    /// <summary>
    /// Gets or sets the landline phone in E.164 format.
    /// </summary>
    [JsonProperty("landline_phone_number", NullValueHandling = NullValueHandling.Ignore)]
    public string LandlinePhoneNumber { get; set; }

    /// <summary>
    /// Gets or sets the primary street line.
    /// </summary>
    [JsonProperty("address1", NullValueHandling = NullValueHandling.Ignore)]
    public string Address1 { get; set; }

    /// <summary>
    /// Gets or sets the secondary address line.
    /// </summary>
    [JsonProperty("address2", NullValueHandling = NullValueHandling.Ignore)]
    public string Address2 { get; set; }

    /// <summary>
    /// Gets or sets the company name.
    /// </summary>
    [JsonProperty("company_name", NullValueHandling = NullValueHandling.Ignore)]
    public string CompanyName { get; set; }

    /// <summary>
    /// Gets or sets the postal code.
    /// </summary>
    [JsonProperty("postcode", NullValueHandling = NullValueHandling.Ignore)]
    public string Postcode { get; set; }

    /// <summary>
    /// Gets or sets the city.
    /// </summary>
    [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
    public string City { get; set; }

    /// <summary>
    /// Gets or sets the state or region.
    /// </summary>
    [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
    public string State { get; set; }
    /// <summary>
    /// Gets or sets the country code.
    /// </summary>
    [JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
    public string Country { get; set; }

    /// <summary>
    /// Gets or sets the ISO 639-1 language code.
    /// </summary>
    [JsonProperty("language", NullValueHandling = NullValueHandling.Ignore)]
    public string Language { get; set; }

    /// <summary>
    /// Gets or sets the shipping delivery type.
    /// </summary>
    [JsonProperty("delivery_type", NullValueHandling = NullValueHandling.Ignore)]
    public string DeliveryType { get; set; }

    /// <summary>
    /// Returns a shallow copy of this address instance.
    /// </summary>
    public PayPlugAddress Clone() => (PayPlugAddress)MemberwiseClone();
}
