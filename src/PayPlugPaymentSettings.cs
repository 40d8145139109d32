using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents PayPlug payment settings
/// </summary>
public class PayPlugPaymentSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether to use sandbox (testing environment)
    /// </summary>
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Gets or sets PayPlug API key for testing
    /// </summary>
    public string TestApiKey { get; set; }

    /// <summary>
    /// Gets or sets PayPlug API key for production
    /// </summary>
    public string LiveApiKey { get; set; }

    /// <summary>
    /// Gets or sets a transact mode
    /// </summary>
    public TransactMode TransactMode { get; set; }

    /// <summary>
    /// Gets or sets a payment flow
    /// </summary>
    public PaymentFlow PaymentFlow { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether use the integrated payment
    /// </summary>
    public bool UseIntegratedPayment { get; set; }

    /// <summary>
    /// Gets or sets supported payment methods. Providers are a comma-delimited list of the following:
    /// card, oney. 
    /// If you do not set a value for this property, the Classic payment page uses the payment methods enabled in your PayPlug Dashboard.
    /// </summary>
    public string EnabledMethods { get; set; }

    /// <summary>
    /// Gets or sets a create order mode
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether payment information should be skipped
    /// </summary>
    public bool SkipPaymentInfo { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether _force 3D Secure mode _ is enabled
    /// </summary>
    public bool Force3ds { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether saving card data after a successful payment is permitted
    /// </summary>
    public bool AllowSaveCard { get; set; }

    /// <summary>
    /// Gets or sets an expected delivery time in days if "Oney" is used as a payment method
    /// </summary>
    public int OneyExpectedDeliveryDays { get; set; }

    /// <summary>
    /// Gets or sets payment page description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets payment page redirection tip
    /// </summary>
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets an additional fee
    /// </summary>
    public decimal AdditionalFee { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to use percentage
    /// </summary>
    public bool AdditionalFeePercentage { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show debug information
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets a serial number
    /// </summary>
    public string SerialNumber { get; set; }
}
