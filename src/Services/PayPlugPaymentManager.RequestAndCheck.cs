/*
 * Turns a checkout selection into a PayPlug create-payment request, sends it with fallback
 * retries, and brings an order in line with a PayPlug payment. BuildCreatePaymentRequestAsync
 * picks the amount field, the payment method and the save-card flags. RequestCreatePaymentAsync
 * changes that same request and retries it once on specific PayPlug errors. CheckPaymentAsync
 * locks the order, reloads it and copies the payment id, status and method onto it. On a status
 * change it writes notes, then runs the paid, authorized or void handling for that status.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayPlugPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    /// <summary>
    /// Builds the create-payment request from the checkout payment selection.
    /// </summary>
    private async Task<PayPlugCreatePaymentRequest> BuildCreatePaymentRequestAsync(
        PayPlugMethodSelection selection,
        string description,
        PayPlugAddress billing,
        PayPlugAddress shipping,
        PayPlugPaymentSettings settings,
        JObject metadata,
        string returnUrl,
        string cancelUrl,
        long amountCents,
        Customer customer,
        Store store,
        bool recurring)
    {
        // A null selection gives a null id; later checks treat a null or blank id like a card
        // payment.
        var id = selection?.Method;
        var request = new PayPlugCreatePaymentRequest
        {
            Currency = PayPlugDefaults.Currency,
            Description = description!,
            Billing = billing,
            Shipping = shipping,
            NotificationUrl = GetWebhookUrl(settings),
            Metadata = metadata,
            HostedPayment = new PayPlugHostedPayment { ReturnUrl = returnUrl, CancelUrl = cancelUrl }
        };

        // Deferred capture sends the sum as AuthorizedAmount, otherwise as Amount, so exactly one
        // of the two is set.
        if (IsDeferredCapture(settings, id))
            request.AuthorizedAmount = amountCents;
        else
            request.Amount = amountCents;
        if (settings.Force3ds)
            request.Force3ds = true;

        // The saved-card path returns early, so its request never gets the integration mode or
        // save-card flags set below.
        if (PayPlugMethodId.IsSavedCard(id))
        {
            var savedCard = await GetSavedCardAsync(customer!, store, settings);
            // A missing saved card throws a localized error instead of falling back to a new card
            // payment.
            if (savedCard == null)
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.Payments.PayPlugPayment.Card.Missing"));

            request.PaymentMethod = savedCard.Id;
            request.Initiator = "PAYER";
            return request;
        }

        request.PaymentMethod = PayPlugMethodId.ToApiMethod(id);
        // Integrated mode is used only for card or unspecified methods, and it clears the cancel
        // URL.
        if (selection?.Integrated == true &&
            (PayPlugMethodId.IsCard(id) || string.IsNullOrWhiteSpace(id)))
        {
            request.Integration = PayPlugDefaults.IntegratedPaymentIntegration;
            request.HostedPayment.CancelUrl = null;
        }

        // Recurring orders always ask PayPlug to save the card. Otherwise only registered
        // customers get save-card handling, and only when the setting allows it. Integrated
        // payments get AllowSaveCard, hosted ones use the checkout choice.
        if (string.IsNullOrWhiteSpace(id) || PayPlugMethodId.IsCard(id))
        {
            if (recurring)
                request.SaveCard = true;
            else if (settings.AllowSaveCard && customer != null &&
                     await _customerService.IsRegisteredAsync(customer, true))
            {
                if (request.Integration != null)
                    request.AllowSaveCard = true;
                else if (selection?.SaveCard == true)
                    request.SaveCard = true;
                else
                    request.AllowSaveCard = true;
            }
        }

        return request;
    }

    private async Task<Domain.Api.PayPlugPayment> RequestCreatePaymentAsync(PayPlugCreatePaymentRequest request, string apiKey, bool recurring, bool oney)
    {
        // Each catch retries once with the same request after changing it, and an error on the
        // retry propagates. Filters are checked in order, so only the first matching fallback
        // runs.
        try
        {
            return await _apiClient.CreatePaymentAsync(request, apiKey);
        }
        catch (PayPlugException ex) when (recurring && ex.IsForbidden)
        {
            await _logger.ErrorAsync(
                PluginLog.Prefixed(
                    $"Recurring save-card payment creation was not allowed by PayPlug. Falling back to a normal hosted payment without save-card. Original error: {ex.Message}"),
                ex);

            // Clearing both save flags lets the retry go through as a plain hosted payment.
            request.SaveCard = null;
            request.AllowSaveCard = null;
            return await _apiClient.CreatePaymentAsync(request, apiKey);
        }
        catch (PayPlugException ex) when (IsSavedCardId(request.PaymentMethod) && ex.IsNotFound)
        {
            await _logger.ErrorAsync(
                PluginLog.Prefixed(
                    $"Stored PayPlug card was rejected by PayPlug. Falling back to a normal card payment without save-card. Original error: {ex.Message}"),
                ex);

            // The rejected saved-card id is removed, so the retry sends no payment method.
            request.PaymentMethod = null;
            request.SaveCard = null;
            request.AllowSaveCard = null;
            return await _apiClient.CreatePaymentAsync(request, apiKey);
        }
        catch (PayPlugException ex) when (oney && ex.Status == 422)
        {
            await _logger.ErrorAsync(
                PluginLog.Prefixed(
                    $"PayPlug Oney rejected the current order amount/data. Falling back to card payment so checkout can continue. Original error: {ex.Message}"),
                ex);

            // The retry keeps the same amount and addresses but switches the method to card.
            request.PaymentMethod = PayPlugMethodId.Card;
            return await _apiClient.CreatePaymentAsync(request, apiKey);
        }
    }

    public async Task CheckPaymentAsync(Domain.Api.PayPlugPayment? payment, Order? order)
    {
        if (payment == null || order == null)
            return;

        // The per-order lock stops concurrent calls for the same order from interleaving, and it
        // is released when the method returns.
        using var _ = await PayPlugOrderLock.LockAsync(order.OrderGuid, 30000);

        // The order is reloaded after taking the lock so changes made by the previous holder are
        // seen.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order == null || order.Deleted)
            return;

        // Orders paid with another payment method are left untouched.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var settings = await LoadSettingsAsync(order.StoreId);
        var desiredStatus = PayPlugPaymentStatus.FromPayment(payment);
        // A null stored result counts as empty, so the first non-empty status always counts as a
        // change.
        var currentStatus = order.AuthorizationTransactionResult ?? "";
        var statusChanged = !string.Equals(currentStatus, desiredStatus, StringComparison.OrdinalIgnoreCase);
        var paymentMethod = BuildPaymentMethodTitle(payment);

        if (_showDebugInfo)
            await LogAsync($"PayPlug processing order #{order.Id}. Current Nop status={order.PaymentStatus}, PayPlug payment={payment.Id}, desired PayPlug status={desiredStatus}, current PayPlug status={currentStatus}, method={paymentMethod}");

        var updated = false;
        if (IsPaymentId(payment.Id) && !string.Equals(order.AuthorizationTransactionId, payment.Id, StringComparison.OrdinalIgnoreCase))
        {
            order.AuthorizationTransactionId = payment.Id;
            updated = true;
        }

        if (statusChanged)
        {
            order.AuthorizationTransactionResult = desiredStatus;
            updated = true;
        }

        // The method title is written only while the code is empty, so the first non-empty title
        // is kept.
        if (!string.IsNullOrWhiteSpace(paymentMethod) && string.IsNullOrWhiteSpace(order.AuthorizationTransactionCode))
        {
            order.AuthorizationTransactionCode = paymentMethod;
            updated = true;
        }

        // All three field changes are saved in one update, and only if something changed.
        if (updated)
            await _orderService.UpdateOrderAsync(order);

        // Notes are written only on a status change, so repeated calls with the same status add no
        // duplicate notes.
        if (statusChanged)
        {
            var note = new StringBuilder();
            note.AppendLine($"PayPlug payment {payment.Id} status changed to {desiredStatus}");
            note.AppendLine($"Method: {paymentMethod}");
            note.AppendLine($"Amount: {PayPlugMoney.Format(payment.Amount ?? payment.Authorization?.AuthorizedAmount, payment.Currency)}");
            if (payment.Failure != null)
                note.AppendLine($"Failure: {payment.Failure.Code} - {payment.Failure.Message}");

            await SaveOrderNoteAsync(order, note.ToString(), false, false);
            await AppendPaymentStateNoteAsync(order, payment);
            await SaveOrderUseCardNoteAsync(order, paymentMethod);
        }

        // This runs for every status; it returns early unless the payment card carries a
        // saved-card id.
        await ProcessSuccessedPaymentAsync(payment, order, settings);

        switch (desiredStatus)
        {
            case PayPlugPaymentStatus.Paid:
                // The order is marked paid before refunds are applied, so the refund step works on
                // the paid order.
                await MarkAsPaidAsync(payment, order);
                await ApplyRefundsAsync(payment, order);
                break;
            case PayPlugPaymentStatus.Authorized:
                await MarkAsAuthorizedAsync(payment, order);
                break;
            case PayPlugPaymentStatus.Expired:
            case PayPlugPaymentStatus.Canceled:
            case PayPlugPaymentStatus.Failed:
                // Only orders still authorized are voided; for other payment statuses these
                // PayPlug states change nothing.
                if (order.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order))
                {
                    await _orderProcessingService.VoidOfflineAsync(order);
                    await SaveOrderNoteAsync(order, $"PayPlug payment {payment.Id} became {desiredStatus}; the authorized order was voided.", false, false);
                }
                break;
        }
    }
}
