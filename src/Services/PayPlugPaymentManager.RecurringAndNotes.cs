using System.Numerics;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Central orchestration for the PayPlug payment lifecycle.
/// </summary>
public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    #region Methods

    /// <summary>
    /// Cancel a recurring payment — remove the saved PayPlug card of the order
    /// </summary>
    /// <param name="cancelPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public virtual async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult();

        var order = cancelPaymentRequest.Order;
        if (order == null)
            return result;

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);
            var apiKey = GetApiKey(settings);

            var cardId = IsSavedCardId(order.SubscriptionTransactionId) ? order.SubscriptionTransactionId : null;
            if (cardId != null)
            {
                try
                {
                    await _apiClient.DeleteCardAsync(cardId, apiKey);
                }
                catch (PayPlugException exc) when (exc.IsNotFound)
                {
                    //the card may already have been removed
                }

                await SaveOrderNoteAsync(order, "PayPlug saved card deleted: " + cardId + ".");

                //only forget the customer's saved card when it is the one just deleted
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                var store = await _storeService.GetStoreByIdAsync(order.StoreId);
                var savedCard = await GetSavedCardAsync(customer, store, settings);
                if (savedCard != null && string.Equals(savedCard.Id, cardId, StringComparison.OrdinalIgnoreCase))
                    await ForgetSavedCardAsync(customer, store, settings, false);
            }
            else
                await SaveOrderNoteAsync(order, "PayPlug recurring payment cancelled (no saved card to delete)");
        }
        catch (Exception exc)
        {
            //a failed card deletion is worth an order note, but it must never undo the cancellation itself
            await _logger.WarningAsync($"PayPlug: failed to remove the saved card for order {order.Id}: {exc.Message}", exc);
            await SaveOrderNoteAsync(order, "PayPlug - unable to remove the saved card: " + exc.Message, true);
        }

        return result;
    }

    /// <summary>
    /// Check whether the order is recurring (contains at least one recurring product)
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Result</returns>
    public virtual async Task<bool> IsRecurringOrderAsync(Order order)
    {
        var productIds = (await _orderService.GetOrderItemsAsync(order.Id)).Select(oi => oi.ProductId).Distinct().ToArray();
        return productIds.Any() && await _productService.HasAnyRecurringProductAsync(productIds);
    }

    /// <summary>
    /// Check whether the shopping cart is recurring
    /// </summary>
    /// <param name="cart">Cart</param>
    /// <returns>Result</returns>
    public virtual async Task<bool> IsRecurringCartAsync(IList<ShoppingCartItem> cart)
    {
        return cart is not null && cart.Any() && await _shoppingCartService.ShoppingCartIsRecurringAsync(cart);
    }

    /// <summary>
    /// Save order note
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="note">Note</param>
    /// <param name="error">Whether the note reports an error (also written to the log)</param>
    /// <param name="displayToCustomer">Whether the note is displayed to the customer</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        if (error)
            await _logger.ErrorAsync(note);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Map a declined or failed PayPlug payment to a user-facing reason
    /// </summary>
    /// <param name="payment">PayPlug payment; null when the customer returned without creating one</param>
    /// <returns>The failure reason, to be shown on the error page</returns>
    public virtual async Task<string> GetFailureMessageAsync(Domain.Api.PayPlugPayment? payment)
    {
        switch (PayPlugPaymentStatus.FromPayment(payment))
        {
            case PayPlugPaymentStatus.Expired:
                return await _localizationService.GetResourceAsync("Plugins.Payments.PayPlugPayment.Notice.Expired");

            case PayPlugPaymentStatus.Canceled:
                return await _localizationService.GetResourceAsync("Plugins.Payments.PayPlugPayment.Notice.Canceled");

            case PayPlugPaymentStatus.Failed:
                //map the failure code to a readable reason, and keep the PayPlug message as the fallback
                var failureCode = (payment?.Failure?.Code ?? string.Empty).Trim().ToLowerInvariant();
                var reason = string.Empty;
                if (PayPlugFailureCode.All.Contains(failureCode))
                    reason = await _localizationService.GetResourceAsync($"{PayPlugDefaults.ResourceStringsPrefix}Failure.{failureCode}", (await _workContext.GetWorkingLanguageAsync()).Id, false, string.Empty, true);

                if (string.IsNullOrWhiteSpace(reason))
                    reason = payment?.Failure?.Message ?? string.Empty;

                return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.PayPlugPayment.Notice.Refused"), reason);

            default:
                return await _localizationService.GetResourceAsync("Plugins.Payments.PayPlugPayment.Notice.Failed");
        }
    }

    #endregion

    #region Nested classes

    private class PaymentLineItem
    {
        public string Name { get; set; }

        public string Reference { get; set; }

        public string Type { get; set; }

        public int Quantity { get; set; }

        public long Amount { get; set; }
    }

    #endregion
}
