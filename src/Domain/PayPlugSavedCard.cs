using Newtonsoft.Json;
using System;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain;

/// <summary>
/// Clean, displayable copy of the registered card (PCI: only last4 keeps the PAN).
/// </summary>
public class PayPlugSavedCard
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("last4")] public string Last4 { get; set; }
    [JsonProperty("brand")] public string Brand { get; set; }
    [JsonProperty("expMonth")] public int? ExpMonth { get; set; }
    [JsonProperty("expYear")] public int? ExpYear { get; set; }
    [JsonProperty("savedOnUtc")] public DateTime? SavedOnUtc { get; set; }

    /// <summary>
    /// Returns True when expiration is past UTC date.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired
    {
        get
        {
            if (!ExpMonth.HasValue || !ExpYear.HasValue)
                return false;
            var now = DateTime.UtcNow;
            if (ExpYear.Value < now.Year)
                return true;
            if (ExpYear.Value == now.Year)
                return ExpMonth.Value < now.Month;
            return false;
        }
    }

    /// <summary>
    /// Display label without PAN exposure.
    /// </summary>
    [JsonIgnore]
    public string Display
    {
        get
        {
            var brand = string.IsNullOrWhiteSpace(Brand) ? "" : $"{Brand} ";
            var card = $"{brand}•••• {Last4}";
            if (ExpMonth.HasValue && ExpYear.HasValue)
                card += $" • {ExpMonth:00}/{ExpYear}";
            return card.Trim();
        }
    }
}
