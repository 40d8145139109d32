namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain;

/// <summary>
/// Represents the customer's payment method choice.
/// </summary>
public class PayPlugMethodSelection
{
    /// <summary>
    /// Payplug method: Card, SquarePaymentForm, OneClickPaymentForm or Oney4x.
    /// </summary>
    public string Method { get; set; }

    /// <summary>
    /// Display requested in Payplug hosted checkout.
    /// </summary>
    public bool Integrated { get; set; }

    /// <summary>
    /// Save account card on Payplug for a later authorization. Payment validation stays independent.
    /// </summary>
    public bool SaveCard { get; set; }

    /// <summary>
    /// Returns True when a display method has been chosen.
    /// </summary>
    public bool HasMethod => !string.IsNullOrWhiteSpace(Method);
}
