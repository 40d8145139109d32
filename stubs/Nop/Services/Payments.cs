// Stand-in of nopCommerce's Nop.Services.Payments (payment method interface, requests and results, payment plugin manager) for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

/// <summary>
/// Standard is 0 and Redirection 1 here, while nopCommerce numbers them 10 and 15 and also has
/// Unknown (0) and Button (20), so stored numbers do not match.
/// </summary>
public enum PaymentMethodType
{
    Standard,
    Redirection
}

/// <summary>
/// Manual is 1 here and Automatic is missing, while nopCommerce has NotSupported 0, Manual 10 and
/// Automatic 20.
/// </summary>
public enum RecurringPaymentType
{
    NotSupported,
    Manual
}

/// <summary>Errors of an operation; it succeeded when there are none.</summary>
public abstract class ResultWithErrors
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    public void AddError(string error) => Errors.Add(error);
}

public class ProcessPaymentRequest
{
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public Guid OrderGuid { get; set; }
    public decimal OrderTotal { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public CustomValues CustomValues { get; set; } = new();

    /// <summary>The first order of a recurring payment, when this request charges a next cycle.</summary>
    public Order InitialOrder { get; set; }
}

public class ProcessPaymentResult : ResultWithErrors
{
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    public string AuthorizationTransactionId { get; set; }
    public string AuthorizationTransactionCode { get; set; }
    public string AuthorizationTransactionResult { get; set; }
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
    public string SubscriptionTransactionId { get; set; }
    public bool RecurringPaymentFailed { get; set; }
}

public class PostProcessPaymentRequest
{
    public Order Order { get; set; }
}

public class CapturePaymentRequest
{
    public Order Order { get; set; }
}

public class CapturePaymentResult : ResultWithErrors
{
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    public string CaptureTransactionId { get; set; }
    public string CaptureTransactionResult { get; set; }
}

public class RefundPaymentRequest
{
    public Order Order { get; set; }
    public decimal AmountToRefund { get; set; }
    public bool IsPartialRefund { get; set; }
}

public class RefundPaymentResult : ResultWithErrors
{
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
}

public class VoidPaymentRequest
{
    public Order Order { get; set; }
}

public class VoidPaymentResult : ResultWithErrors
{
    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
}

public class CancelRecurringPaymentRequest
{
    public Order Order { get; set; }
}

public class CancelRecurringPaymentResult : ResultWithErrors
{
}

/// <summary>A payment method plugin.</summary>
public interface IPaymentMethod : IPlugin
{
    Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

    Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

    Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);

    Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);

    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);

    Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

    Task<bool> CanRePostProcessPaymentAsync(Order order);

    Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);

    Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);

    Task<string> GetPaymentMethodDescriptionAsync();

    Type GetPublicViewComponent();

    bool SupportCapture { get; }

    bool SupportPartiallyRefund { get; }

    bool SupportRefund { get; }

    bool SupportVoid { get; }

    RecurringPaymentType RecurringPaymentType { get; }

    PaymentMethodType PaymentMethodType { get; }

    bool SkipPaymentInfo { get; }
}

public interface IPaymentPluginManager
{
    /// <summary>The payment method registered under <paramref name="systemName"/>, created in the current scope; null when none.</summary>
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);

    /// <summary>Whether the method is in the current store's PaymentSettings.ActivePaymentMethodSystemNames.</summary>
    bool IsPluginActive(IPaymentMethod paymentMethod);
}

/// <summary>Creates payment plugins from the <see cref="PluginRegistry"/>, once per scope.</summary>
public class PaymentPluginManager(IServiceProvider serviceProvider, PluginRegistry pluginRegistry, ISettingService settingService,
    IStoreContext storeContext) : IPaymentPluginManager
{
    private readonly Dictionary<string, IPaymentMethod> _plugins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The customer and storeId arguments are ignored and the descriptor's Installed flag is not
    /// checked, while nopCommerce loads only installed plugins allowed for that customer and store.
    /// </summary>
    public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
    {
        if (string.IsNullOrEmpty(systemName))
            return Task.FromResult<IPaymentMethod>(null);
        if (!_plugins.TryGetValue(systemName, out var plugin))
        {
            var descriptor = pluginRegistry.GetPluginDescriptorBySystemName(systemName);
            if (descriptor == null || !typeof(IPaymentMethod).IsAssignableFrom(descriptor.PluginType))
                return Task.FromResult<IPaymentMethod>(null);
            _plugins[systemName] = plugin = descriptor.Instance<IPaymentMethod>(serviceProvider);
        }
        return Task.FromResult(plugin);
    }

    public bool IsPluginActive(IPaymentMethod paymentMethod)
    {
        var systemName = paymentMethod?.PluginDescriptor?.SystemName;
        var paymentSettings = settingService.LoadSetting<PaymentSettings>(storeContext.GetCurrentStore()?.Id ?? 0);
        return systemName != null && paymentSettings.ActivePaymentMethodSystemNames.Contains(systemName, StringComparer.OrdinalIgnoreCase);
    }
}
