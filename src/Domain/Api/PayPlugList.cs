using Newtonsoft.Json;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Contains a paginated Payplug API list response.
/// </summary>
/// <typeparam name="T">The item type returned by the API list.</typeparam>
public class PayPlugList<T>
{
    /// <summary>
    /// Initializes a new instance of the class.
    /// </summary>
    public PayPlugList()
    {
        Data = new List<T>();
    }

    /// <summary>
    /// Gets or sets the JSON object type.
    /// </summary>
    [JsonProperty("object")]
    public string Object { get; set; }

    /// <summary>
    /// Gets or sets the current page number.
    /// </summary>
    [JsonProperty("page")]
    public int Page { get; set; }

    /// <summary>
    /// Gets or sets the number of items per page.
    /// </summary>
    [JsonProperty("per_page")]
    public int PerPage { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether another page is available.
    /// </summary>
    [JsonProperty("has_more")]
    public bool HasMore { get; set; }

    /// <summary>
    /// Gets or sets the list items.
    /// </summary>
    [JsonProperty("data")]
    public List<T> Data { get; set; }
}
