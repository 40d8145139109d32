namespace MelveVo.Plugin.Payments.PayPlugPayment.Models;

/// <summary>
/// Represents a payment method offered in the checkout payment form
/// </summary>
public class PayPlugMethodModel
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool IsSavedCard { get; set; }

    public bool ShowCardFields { get; set; }

    public bool ShowSaveCard { get; set; }
}
