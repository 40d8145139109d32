namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain;

/// <summary>
/// Represents where the customer chooses and makes the payment
/// </summary>
public enum PaymentFlow
{
    /// <summary>
    /// The payment methods are offered in the store's checkout
    /// </summary>
    DirectCheckout = 1,

    /// <summary>
    /// The customer is redirected to the PayPlug hosted page
    /// </summary>
    HostedCheckout = 2
}
