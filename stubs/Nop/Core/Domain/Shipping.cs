// Stand-in of nopCommerce's Nop.Core.Domain.Shipping (shipping status, option and pickup point) for the PayPlug plugin.
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus
{
    ShippingNotRequired,
    NotYetShipped
}

public class ShippingOption
{
    public string Name { get; set; }
}

public class PickupPoint
{
    public string Id { get; set; }
    public string Name { get; set; }
}
