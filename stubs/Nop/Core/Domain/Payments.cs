// Stand-in of nopCommerce's Nop.Core.Domain.Payments (payment status and payment settings) for the PayPlug plugin.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending,
    Authorized,
    Paid,
    PartiallyRefunded,
    Refunded,
    Voided
}

public class PaymentSettings : ISettings
{
    public List<string> ActivePaymentMethodSystemNames { get; set; } = [];
}
