/*
 * Performs admin capture, refund and void of PayPlug payments for nopCommerce orders. Each method
 * loads the settings of the order's store, finds the PayPlug payment id on the order, and calls
 * the API with the key from the settings. It then turns the answer into a nopCommerce result with
 * a new payment status and an order note. Exceptions raised inside the try blocks become errors on
 * the result rather than propagating. They are logged only when debug output is on.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Represents the payment manager of PayPlug
/// </summary>
public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    #region Utilities

    /// <summary>
    /// Get the PayPlug payment identifier of the order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>The payment identifier; null if the order has none</returns>
    private static string GetPaymentId(Order order)
    {
        // The authorization id is preferred over the capture id. An order with neither has no
        // PayPlug payment yet, and each caller stops with an error.
        if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
            return order.AuthorizationTransactionId;

        if (!string.IsNullOrWhiteSpace(order.CaptureTransactionId))
            return order.CaptureTransactionId;

        return null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Capture a payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>Represents an asynchronous operation</returns>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        //load settings
        var settings = await LoadSettingsAsync(order.StoreId);

        // This is checked before any API call, so an order without a payment id triggers no
        // request.
        var paymentId = GetPaymentId(order);
        if (paymentId is null)
        {
            result.AddError("The order hasn't a PayPlug payment reference yet");
            return result;
        }

        try
        {
            //perform API request
            var payment = await _apiClient.CapturePaymentAsync(paymentId, GetApiKey(settings));

            // The status text is computed even when debug logging is off, because the error
            // message below needs it.
            var paymentStatus = PayPlugPaymentStatus.FromPayment(payment);
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: The PayPlug payment #{paymentId} status: {paymentStatus}");

            // Any payment that is not paid, including a null one, is reported as an error. The
            // message names the status and, when present, PayPlug's failure code and message.
            if (payment is not { IsPaid: true })
            {
                result.AddError($"Capture operation wasn't authorized. The PayPlug payment #{paymentId} status: {paymentStatus}{(payment?.Failure is not null ? $" ({payment.Failure.Code}: {payment.Failure.Message})" : string.Empty)}");
                return result;
            }

            result.CaptureTransactionId = payment.Id;
            result.CaptureTransactionResult = paymentStatus;

            // Paid is set only after PayPlug reports IsPaid. On every other path NewPaymentStatus
            // is left unset.
            result.NewPaymentStatus = PaymentStatus.Paid;

            await SaveOrderNoteAsync(order, $"The PayPlug payment #{paymentId} was captured. The amount debited from customer: {PayPlugMoney.Format(payment.Amount, payment.Currency)}");
        }
        catch (PayPlugException exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: {exc.Message}");

            result.AddError(exc.Message);
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: {exc.Message}");

            // Uses the inner exception's message when there is one, otherwise the outer message.
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    /// <param name="refundPaymentRequest">Request</param>
    /// <returns>The refund result</returns>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;

        //load settings
        var settings = await LoadSettingsAsync(order.StoreId);

        var paymentId = GetPaymentId(order);
        if (paymentId is null)
        {
            result.AddError("The order hasn't a PayPlug payment reference yet");
            return result;
        }

        // Marks a refund in progress for this order in the static cache, with a CacheTime of 5
        // (minutes in nopCommerce). It is set before the request and left to expire on its own, so
        // it stays even if the refund fails.
        var cacheKey = new CacheKey(string.Format(PayPlugDefaults.RefundInProgressCacheKey, order.Id)) { CacheTime = 5 };
        await _staticCacheManager.SetAsync(cacheKey, true);

        try
        {
            //convert amount
            var amount = await ToEurCentsAsync(refundPaymentRequest.AmountToRefund, order);

            if (amount < PayPlugDefaults.MinRefundCents)
            {
                result.AddError($"The minimum refund amount is {PayPlugMoney.Format((long?)PayPlugDefaults.MinRefundCents)}");
                return result;
            }

            // The metadata links the refund to the order by its GUID and by its custom order
            // number.
            var metadata = new JObject
            {
                { PayPlugDefaults.MetadataOrderGuid, order.OrderGuid.ToString() },
                { "order_id", order.CustomOrderNumber }
            };

            //perform API request
            var refund = await _apiClient.CreateRefundAsync(paymentId, amount, metadata, GetApiKey(settings));

            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: The refund result for PayPlug payment #{paymentId}: #{refund?.Id}, amount: {refund?.Amount}");

            // A refund without an id counts as not done, even though the call returned.
            if (refund is null || string.IsNullOrWhiteSpace(refund.Id))
            {
                result.AddError("Refund operation wasn't authorized");
                return result;
            }

            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;

            // Example: total 100, already refunded 60, now refunding 40. That sums to 100, so the
            // status becomes Refunded even though the request was marked partial.
            if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                result.NewPaymentStatus = PaymentStatus.Refunded;

            await SaveOrderNoteAsync(order, $"The refund #{refund.Id} was successfully made for PayPlug payment #{paymentId}. The amount was returned to customer: {PayPlugMoney.Format(refund.Amount, refund.Currency)}");
        }
        catch (PayPlugException exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: {exc.Message}");

            result.AddError(exc.Message);
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: {exc.Message}");

            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Void a payment
    /// </summary>
    /// <param name="voidPaymentRequest">Request</param>
    /// <returns>The void result</returns>
    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        //load settings
        var settings = await LoadSettingsAsync(order.StoreId);
        var apiKey = GetApiKey(settings);

        var paymentId = GetPaymentId(order);
        if (paymentId is null)
        {
            result.AddError("The order hasn't a PayPlug payment reference yet");
            return result;
        }

        try
        {
            //retrieve the current payment before aborting it
            var payment = await _apiClient.GetPaymentAsync(paymentId, apiKey);

            var paymentStatus = PayPlugPaymentStatus.FromPayment(payment);
            // An unknown status stops the void with an error, and no abort is sent.
            if (paymentStatus == "unknown")
            {
                result.AddError($"Can't void payment #{paymentId}: the status is unknown");
                return result;
            }

            // A payment that already failed only gets a note, yet the order is still set to Voided
            // below.
            if (PayPlugPaymentStatus.IsFailure(paymentStatus))
            {
                await SaveOrderNoteAsync(order, $"The PayPlug payment #{paymentId} is already {paymentStatus}");
            }
            else
            {
                // An abort is sent for any other status. The note says nothing was captured only
                // when the previous status was not_captured; otherwise it reports the status after
                // the abort.
                payment = await _apiClient.AbortPaymentAsync(paymentId, apiKey);

                await SaveOrderNoteAsync(order, paymentStatus == "not_captured"
                    ? $"The PayPlug payment #{paymentId} was successfully aborted. No amount was captured from customer"
                    : $"The PayPlug payment #{paymentId} was aborted. The payment status: {PayPlugPaymentStatus.FromPayment(payment)}");
            }

            // Voided is set on both branches whenever no exception was thrown.
            result.NewPaymentStatus = PaymentStatus.Voided;
        }
        catch (PayPlugException exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: {exc.Message}");

            result.AddError(exc.Message);
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Order #{order.Id}: {exc.Message}");

            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    #endregion
}
