/*
 * Declares the plugin's payment operations over nopCommerce orders, carts and customers. These
 * cover settings and key lookup, saved cards, EUR conversion, and creating payments for an order,
 * a cart or a recurring cycle. They also cover reading and checking PayPlug payments and the
 * capture, refund, void and cancel actions. Amounts sent to PayPlug are handled as euro cents in
 * long values.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Represents the PayPlug payment manager
/// </summary>
public interface IPayPlugPaymentManager
{
    Task<PayPlugPaymentSettings> LoadSettingsAsync(int storeId);

    /// <summary>
    /// The nullable live flag lets a caller ask for a specific key. The capture, refund and void
    /// methods call this with only the settings, leaving live null.
    /// </summary>
    string GetApiKey(PayPlugPaymentSettings settings, bool? live = null);

    bool IsTestMode(PayPlugPaymentSettings settings);

    string GetWebhookUrl(PayPlugPaymentSettings settings);

    bool IsMethodEnabled(PayPlugPaymentSettings settings, string methodId);

    PayPlugMethodSelection GetSelectionFromOrder(Order order);

    Task<PayPlugSavedCard> GetSavedCardAsync(Customer customer, Store store, PayPlugPaymentSettings settings);

    Task ForgetSavedCardAsync(Customer customer, Store store, PayPlugPaymentSettings settings, bool deleteAtPayPlug);

    Task<Currency> GetEurCurrencyAsync();

    /// <summary>
    /// The optional order lets a conversion be tied to that order. RefundAsync passes it.
    /// </summary>
    Task<long> ToEurCentsAsync(decimal amountInPrimaryCurrency, Order order = null);

    Task<IList<string>> GetPaymentMethodsAsync(PayPlugPaymentSettings settings, Store store, Customer customer,
        IList<ShoppingCartItem> cart, long amountCents, Address billingAddress, bool recurring);

    Task<bool> IsRecurringCartAsync(IList<ShoppingCartItem> cart);

    Task<Domain.Api.PayPlugPayment> CreatePaymentForOrderAsync(Order order, Customer customer, Store store,
        string returnUrl, string cancelUrl, PayPlugMethodSelection selection = null);

    /// <summary>
    /// Takes an order GUID instead of an order, because a cart payment is created before any order
    /// exists, as in the AfterPayment mode.
    /// </summary>
    Task<Domain.Api.PayPlugPayment> CreatePaymentForCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store,
        Guid orderGuid, string returnUrl, string cancelUrl, PayPlugMethodSelection selection = null);

    Task<Domain.Api.PayPlugPayment> CreateRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest,
        Order initialOrder, PayPlugPaymentSettings settings);

    Task AbortAbandonedPaymentAsync(string paymentId, int storeId);

    Task<Domain.Api.PayPlugPayment> GetPaymentAsync(string paymentId, int storeId, bool? live = null);

    Guid? GetOrderGuid(Domain.Api.PayPlugPayment payment);

    Task<Order> GetNopCommerceOrderAsync(string orderGuidText);

    Task CheckPaymentAsync(Domain.Api.PayPlugPayment payment, Order order);

    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

    /// <summary>
    /// Both flags default to false, so a plain call records a note that is neither an error nor
    /// shown to the customer. The capture, refund and void methods call it that way.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);

    Task<string> GetFailureMessageAsync(Domain.Api.PayPlugPayment payment);
}
