// Stand-in of nopCommerce's Nop.Core.Domain.Customers (customers, roles, customer attribute names) for the PayPlug plugin.
namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Email { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
}

/// <summary>A role given to a customer (by the role's system name).</summary>
public class CustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public string RoleSystemName { get; set; }
}

public static class NopCustomerDefaults
{
    public static string RegisteredRoleName => "Registered";

    public static string GuestsRoleName => "Guests";

    public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";

    public static string SelectedShippingOptionAttribute => "SelectedShippingOption";

    public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
}
