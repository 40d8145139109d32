/*
 * Declares the PayPlug REST calls the plugin makes, one per operation. Each call takes the secret
 * key as an argument, so the caller chooses the test or live key per call.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Represents the HTTP client of the PayPlug REST API
/// </summary>
public interface IPayPlugApiClient
{
    Task<Domain.Api.PayPlugPayment> CreatePaymentAsync(PayPlugCreatePaymentRequest request, string apiKey);

    Task<Domain.Api.PayPlugPayment> GetPaymentAsync(string paymentId, string apiKey);

    Task<Domain.Api.PayPlugPayment> AbortPaymentAsync(string paymentId, string apiKey);

    Task<Domain.Api.PayPlugPayment> CapturePaymentAsync(string paymentId, string apiKey);

    /// <summary>
    /// amountCents is nullable. RefundAsync in this program always passes a converted value here.
    /// </summary>
    Task<PayPlugRefund> CreateRefundAsync(string paymentId, long? amountCents, JObject metadata, string apiKey);

    Task<IList<PayPlugRefund>> GetRefundsAsync(string paymentId, string apiKey);

    Task DeleteCardAsync(string cardId, string apiKey);
}
