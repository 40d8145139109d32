namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Represents a cart or order line spread into the payment context
/// </summary>
public class CartLine
{
    public string Name { get; set; }

    public string Sku { get; set; }

    public string Brand { get; set; }

    public int Quantity { get; set; }

    /// <summary>
    /// The line total in euro cents
    /// </summary>
    public long AmountCents { get; set; }
}
