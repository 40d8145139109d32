// Stand-in of nopCommerce's Nop.Core.Domain.Orders (orders, cart, custom values, order settings) for the PayPlug plugin.
using System.Xml.Linq;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace Nop.Core.Domain.Orders;

/// <summary>
/// Members take the values 0 to 3 here, while nopCommerce numbers them 10, 20, 30 and 40, so
/// integers stored or compared through this stub differ from the real ones.
/// </summary>
public enum OrderStatus
{
    Pending,
    Processing,
    Complete,
    Cancelled
}

/// <summary>
/// ShoppingCart is 0 here and there is no Wishlist member; in nopCommerce ShoppingCart is 1 and
/// Wishlist is 2.
/// </summary>
public enum ShoppingCartType
{
    ShoppingCart
}

public class Order : BaseEntity
{
    public Guid OrderGuid { get; set; }
    public string CustomOrderNumber { get; set; }
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public int BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public bool PickupInStore { get; set; }
    public string ShippingMethod { get; set; }
    public OrderStatus OrderStatus { get; set; }
    public ShippingStatus ShippingStatus { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public string CustomerCurrencyCode { get; set; }
    public decimal CurrencyRate { get; set; }
    public int CustomerLanguageId { get; set; }
    public decimal OrderTotal { get; set; }
    public decimal RefundedAmount { get; set; }
    public string CustomValuesXml { get; set; }
    public string AuthorizationTransactionId { get; set; }
    public string AuthorizationTransactionCode { get; set; }
    public string AuthorizationTransactionResult { get; set; }
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
    public string SubscriptionTransactionId { get; set; }
    public DateTime? PaidDateUtc { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class OrderItem : BaseEntity
{
    public Guid OrderItemGuid { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceInclTax { get; set; }
    public decimal PriceInclTax { get; set; }
}

public class OrderNote : BaseEntity
{
    public int OrderId { get; set; }
    public string Note { get; set; }
    public bool DisplayToCustomer { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class ShoppingCartItem : BaseEntity
{
    public int StoreId { get; set; }
    public ShoppingCartType ShoppingCartType { get; set; }
    public int CustomerId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
}

public class OrderSettings : ISettings
{
    public decimal MinOrderSubtotalAmount { get; set; }
    public decimal MinOrderTotalAmount { get; set; }
}

public enum CustomValueDisplayLocation
{
    AllFrontOffice
}

/// <summary>A named value a payment method attaches to the order.</summary>
public class CustomValue
{
    public CustomValue() { }

    public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.AllFrontOffice, bool displayToCustomer = true)
    {
        Name = name;
        Value = value;
        DisplayLocation = displayLocation;
        DisplayToCustomer = displayToCustomer;
    }

    public string Name { get; set; }
    public string Value { get; set; }
    public CustomValueDisplayLocation DisplayLocation { get; set; }
    public bool DisplayToCustomer { get; set; }
}

/// <summary>The custom values of a payment request, kept on the order as XML.</summary>
public class CustomValues : List<CustomValue>
{
    /// <summary>The value of the named entry; setting it adds the entry when missing.</summary>
    public string this[string name]
    {
        get => this.FirstOrDefault(v => v.Name == name)?.Value;
        set
        {
            var customValue = this.FirstOrDefault(v => v.Name == name);
            if (customValue == null)
                Add(new CustomValue(name, value));
            else
                customValue.Value = value;
        }
    }

    public string SerializeToXml()
    {
        if (Count == 0)
            return null;

        return new XElement("CustomValues", this.Select(v => new XElement("CustomValue",
            new XAttribute("Name", v.Name ?? string.Empty),
            new XAttribute("Value", v.Value ?? string.Empty),
            new XAttribute("DisplayLocation", v.DisplayLocation),
            new XAttribute("DisplayToCustomer", v.DisplayToCustomer)))).ToString();
    }

    /// <summary>Adds the values held in <paramref name="customValuesXml"/> (only those shown to the customer when asked).</summary>
    public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
    {
        if (string.IsNullOrWhiteSpace(customValuesXml))
            return;

        foreach (var element in XElement.Parse(customValuesXml).Elements("CustomValue"))
        {
            var displayToCustomer = bool.Parse((string)element.Attribute("DisplayToCustomer") ?? "true");
            if (displayToCustomerOnly && !displayToCustomer)
                continue;

            Add(new CustomValue((string)element.Attribute("Name"), (string)element.Attribute("Value"),
                Enum.Parse<CustomValueDisplayLocation>((string)element.Attribute("DisplayLocation") ?? nameof(CustomValueDisplayLocation.AllFrontOffice)),
                displayToCustomer));
        }
    }
}
