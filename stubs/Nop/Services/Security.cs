// Stand-in of nopCommerce's Nop.Services.Security (permission names) for the PayPlug plugin.
namespace Nop.Services.Security;

public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
    }
}
