namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain;

/// <summary>
/// Represents when the store order is created
/// </summary>
public enum CreateOrderMode
{
    /// <summary>
    /// The order is placed first, then paid
    /// </summary>
    BeforePayment = 1,

    /// <summary>
    /// The payment is made first, then the order is placed
    /// </summary>
    AfterPayment = 2
}
