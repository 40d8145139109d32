/*
 * Wraps the PayPlug REST API for payments, refunds and saved cards, funnelling every call through
 * one generic SendAsync that validates the key, serializes the body, sends and reads the reply,
 * then either deserializes it or converts it into a PayPlugException. The public methods only
 * build a relative URL and an optional body, escaping path identifiers through ValidateIdentifier
 * first. A 429 reply is retried once after a bounded wait, and other 4xx/5xx replies go through
 * ParseError. Request and response traces are written only when the debug setting is on.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// HTTP client for the PayPlug API.
/// Supports 429 retry-after and structured error parsing.
/// </summary>
public class PayPlugApiClient : IPayPlugApiClient
{
    private const int TotalTimeoutSeconds = 30;

    /// <summary>
    /// Shared by serialization and success deserialization, so null request properties are left out
    /// of the JSON instead of being sent as null.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public PayPlugApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        PayPlugPaymentSettings payPlugPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        // Read once at construction, so a later change to the setting is not seen by this
        // instance.
        _showDebugInfo = payPlugPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    private async Task LogInfoAsync(string message)
    {
        // A null logger silently disables tracing even when debug is on.
        if (!_showDebugInfo || _zendatraLogger == null)
        {
            return;
        }

        await _zendatraLogger.LogMessageAsync(message);
    }

    private static string MaskKey(string apiKey)
    {
        if (string.IsNullOrEmpty(apiKey))
        {
            return "<empty>";
        }

        // Keys of 12 characters or fewer are fully hidden; a 20-character key shows its first 8
        // and last 4 characters around "***".
        return apiKey.Length <= 12 ? "***" : $"{apiKey[..8]}***{apiKey[^4..]}";
    }

    private static void ValidateApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new PayPlugException(401, PayPlugDefaults.ApiKeyMissing, null, null, null);
        }
    }

    private static string ValidateIdentifier(string value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new PayPlugException(400, $"PayPlug {fieldName} is missing.", null, null, null);
        }

        // Trims and percent-escapes so the value stays a single path segment, e.g. " pay/1 "
        // becomes "pay%2F1".
        return Uri.EscapeDataString(value.Trim());
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string relativeUrl,
        object body,
        string apiKey,
        bool allowRetryOn429 = true)
    {
        // Runs before any logging or network work, so a blank key fails fast with status 401.
        ValidateApiKey(apiKey);

        var fullUrl = PayPlugDefaults.ApiBaseUrl + relativeUrl;
        var jsonBody = body != null ? JsonConvert.SerializeObject(body, JsonSettings) : null;

        if (_showDebugInfo)
        {
            await LogInfoAsync($"PayPlug REQUEST: {method} {fullUrl}, apiKey: {MaskKey(apiKey)}{Environment.NewLine}{jsonBody}");
        }

        HttpResponseMessage httpResponse;
        string responseText;
        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var request = new HttpRequestMessage(method, fullUrl);

            // The trimmed key is sent, although the unchanged key is reused for the retry and for
            // masking.
            request.Headers.Authorization = new AuthenticationHeaderValue(PayPlugDefaults.AuthenticationScheme, apiKey.Trim());
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(PayPlugDefaults.JsonMediaType));
            request.Headers.TryAddWithoutValidation(PayPlugDefaults.ApiVersionHeader, PayPlugDefaults.ApiVersion);
            request.Headers.TryAddWithoutValidation(PayPlugDefaults.UserAgentHeader, PayPlugDefaults.UserAgent);

            if (jsonBody != null)
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, PayPlugDefaults.JsonMediaType);
            }

            // The token is handed to the send call; a timeout or network fault ends in the general
            // catch and is rewrapped as a PayPlugException.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(TotalTimeoutSeconds));
            httpResponse = await client.SendAsync(request, cts.Token);
            responseText = httpResponse.Content != null
                ? await httpResponse.Content.ReadAsStringAsync()
                : string.Empty;
        }
        catch (PayPlugException)
        {
            // Rethrown unchanged so it is not wrapped a second time by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                await LogInfoAsync($"PayPlug ERROR: {method} {fullUrl} - {ex.Message}");
            }

            throw new PayPlugException($"PayPlug request failed: {ex.Message}", ex);
        }

        var statusCode = (int)httpResponse.StatusCode;

        if (_showDebugInfo)
        {
            await LogInfoAsync($"PayPlug RESPONSE: {method} {fullUrl} {statusCode}{Environment.NewLine}{responseText}");
        }

        // Honor Retry-After once on 429.
        if (statusCode == 429 && allowRetryOn429)
        {
            // A Retry-After given as a date has no Delta and falls back to 2 seconds; any delay
            // above 10 seconds is cut to 10.
            var delay = httpResponse.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
            if (delay > TimeSpan.FromSeconds(10))
            {
                delay = TimeSpan.FromSeconds(10);
            }

            httpResponse.Dispose();
            await Task.Delay(delay);
            // The retry passes allowRetryOn429 false, so a second 429 falls through to the error
            // branch instead of looping.
            return await SendAsync<T>(method, relativeUrl, body, apiKey, allowRetryOn429: false);
        }

        if (statusCode >= 400)
        {
            httpResponse.Dispose();
            throw ParseError(statusCode, responseText);
        }

        httpResponse.Dispose();

        // Callers using object, such as DeleteCardAsync, get default and the body is ignored; an
        // empty body also yields default, i.e. null for reference types.
        if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(responseText))
        {
            return default;
        }

        try
        {
            // A body that is not valid JSON for T becomes a PayPlugException carrying the parser
            // message.
            return JsonConvert.DeserializeObject<T>(responseText, JsonSettings);
        }
        catch (Exception ex)
        {
            throw new PayPlugException($"PayPlug returned an unexpected response: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds the exception for a status of 400 or above, preferring the structured message from
    /// the JSON error body.
    /// </summary>
    private static PayPlugException ParseError(int statusCode, string responseText)
    {
        PayPlugError error = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(responseText))
            {
                error = JsonConvert.DeserializeObject<PayPlugError>(responseText);
            }
        }
        catch
        {
            // A non-JSON body is not fatal here; it is treated as having no structured error.
            error = null;
        }

        if (error == null || string.IsNullOrWhiteSpace(error.Message))
        {
            // With no usable message, an empty body maps to the status name (404 gives "NotFound")
            // and otherwise the raw text is used.
            var message = string.IsNullOrWhiteSpace(responseText)
                ? ((System.Net.HttpStatusCode)statusCode).ToString()
                : responseText;

            if (message.Length > 500)
            {
                // Only the message is cut to 500 characters; the full raw text is still passed as
                // the last argument.
                message = message[..500];
            }

            return new PayPlugException(statusCode, message, error?.Id, error?.Details, responseText);
        }

        return new PayPlugException(statusCode, error.Message, error.Id, error.Details, responseText);
    }

    #region Payments

    public virtual async Task<Domain.Api.PayPlugPayment> CreatePaymentAsync(PayPlugCreatePaymentRequest request, string apiKey)
    {
        if (request == null)
        {
            // Checked here because SendAsync would otherwise send the request with no body.
            throw new ArgumentNullException(nameof(request));
        }

        return await SendAsync<Domain.Api.PayPlugPayment>(HttpMethod.Post, PayPlugDefaults.PaymentsEndpoint, request, apiKey);
    }

    public virtual async Task<Domain.Api.PayPlugPayment> GetPaymentAsync(string paymentId, string apiKey) =>
        await SendAsync<Domain.Api.PayPlugPayment>(HttpMethod.Get, PayPlugDefaults.PaymentsEndpoint + ValidateIdentifier(paymentId, "paymentId"), null, apiKey);

    /// <summary>
    /// The patch object carries only the abort flag; other properties left null are dropped by
    /// JsonSettings.
    /// </summary>
    public virtual async Task<Domain.Api.PayPlugPayment> AbortPaymentAsync(string paymentId, string apiKey) =>
        await SendAsync<Domain.Api.PayPlugPayment>(HttpMethod.Patch, PayPlugDefaults.PaymentsEndpoint + ValidateIdentifier(paymentId, "paymentId"),
            new PayPlugPatchPaymentRequest { Aborted = true }, apiKey);

    public virtual async Task<Domain.Api.PayPlugPayment> CapturePaymentAsync(string paymentId, string apiKey) =>
        await SendAsync<Domain.Api.PayPlugPayment>(HttpMethod.Patch, PayPlugDefaults.PaymentsEndpoint + ValidateIdentifier(paymentId, "paymentId"),
            new PayPlugPatchPaymentRequest { Captured = true }, apiKey);

    #endregion

    #region Refunds

    public virtual async Task<Domain.Api.PayPlugRefund> CreateRefundAsync(string paymentId, long? amountCents, JObject metadata, string apiKey)
    {
        // A null amount or metadata is omitted from the JSON rather than sent as null.
        var request = new PayPlugCreateRefundRequest
        {
            Amount = amountCents,
            Metadata = metadata
        };

        return await SendAsync<Domain.Api.PayPlugRefund>(HttpMethod.Post,
            PayPlugDefaults.PaymentsEndpoint + ValidateIdentifier(paymentId, "paymentId") + "/refunds",
            request, apiKey);
    }

    public virtual async Task<IList<Domain.Api.PayPlugRefund>> GetRefundsAsync(string paymentId, string apiKey)
    {
        var result = new List<Domain.Api.PayPlugRefund>();
        // Pages are zero-based and requested 50 at a time.
        var page = 0;
        while (true)
        {
            var list = await SendAsync<PayPlugList<Domain.Api.PayPlugRefund>>(HttpMethod.Get,
                PayPlugDefaults.PaymentsEndpoint + ValidateIdentifier(paymentId, "paymentId") + "/refunds" +
                "?page=" + page + "&pagesize=50",
                null, apiKey);

            if (list?.Data != null)
            {
                result.AddRange(list.Data);
            }

            // A null page (empty reply body) ends paging just as a false HasMore does.
            if (list == null || !list.HasMore)
            {
                break;
            }

            page++;

            // Safety bound to avoid runaway loops.
            if (page >= 20)
            {
                break;
            }
        }

        return result;
    }

    #endregion

    #region Cards

    /// <summary>
    /// Returns once the call succeeds; any error status surfaces as a PayPlugException from
    /// SendAsync.
    /// </summary>
    public virtual async Task DeleteCardAsync(string cardId, string apiKey) =>
        await SendAsync<object>(HttpMethod.Delete, PayPlugDefaults.CardsEndpoint + ValidateIdentifier(cardId, "cardId"), null, apiKey);

    #endregion
}
