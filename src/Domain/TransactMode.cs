namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain;

/// <summary>
/// Represents the transaction mode of PayPlug payments
/// </summary>
public enum TransactMode
{
    /// <summary>
    /// Authorize only, the payment is captured from the admin order page
    /// </summary>
    Authorize = 1,

    /// <summary>
    /// Authorize and capture at once
    /// </summary>
    AuthorizeAndCapture = 2,

    /// <summary>
    /// Capture later
    /// </summary>
    CaptureLater = 3
}
