using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.PayPlugPayment
{
    /// <summary>
    /// Represents plugin constants.
    /// </summary>
    public static class PayPlugDefaults
    {
        #region PayPlug API

        /// <summary>
        /// The PayPlug REST API base url.
        /// </summary>
        public static string ApiBaseUrl { get; } = "https://api.payplug.com";

        /// <summary>
        /// The PayPlug REST API version.
        /// </summary>
        public static string ApiVersion { get; } = "2019-08-06";

        /// <summary>
        /// The User-Agent header of outgoing API calls.
        /// </summary>
        public static string UserAgent { get; } = "MelveVo-PayPlug/" + PluginLog.ReleaseVersion + " (nopCommerce)";

        /// <summary>
        /// The PayPlug integrated payment javascript library.
        /// </summary>
        public static string IntegratedPaymentScriptUrl { get; } = "https://api.payplug.com/js/1.2/form.js";

        /// <summary>
        /// The integration identifier announced on payment creation.
        /// </summary>
        public static string IntegratedPaymentIntegration { get; } = "NOPCOMMERCE";

        /// <summary>
        /// The only currency accepted by the PayPlug API (euros).
        /// </summary>
        public static string Currency { get; } = "EUR";

        /// <summary>
        /// The minimum payment amount in cents.
        /// </summary>
        public static long MinAmountCents { get; } = 30;

        /// <summary>
        /// The maximum payment amount in cents.
        /// </summary>
        public static long MaxAmountCents { get; } = 2000000;

        /// <summary>
        /// The minimum Oney payment amount in cents.
        /// </summary>
        public static long OneyMinAmountCents { get; } = 10000;

        /// <summary>
        /// The maximum Oney payment amount in cents.
        /// </summary>
        public static long OneyMaxAmountCents { get; } = 300000;

        /// <summary>
        /// The maximum number of items accepted by Oney payments.
        /// </summary>
        public static int OneyMaxCartQuantity { get; } = 999;

        /// <summary>
        /// The minimum refund amount in cents.
        /// </summary>
        public static long MinRefundCents { get; } = 10;

        /// <summary>
        /// The maximum length of a payment or refund description.
        /// </summary>
        public static int DescriptionMaxLength { get; } = 80;

        /// <summary>
        /// The maximum length of a single metadata value.
        /// </summary>
        public static int MetadataMaxLength { get; } = 1000;

        /// <summary>
        /// The maximum number of days a card authorization is kept.
        /// </summary>
        public static int AuthorizationDays { get; } = 7;

        /// <summary>
        /// The minutes granted to complete a payment.
        /// </summary>
        public static int PaymentTimeoutMinutes { get; } = 15;

        #endregion

        #region Session and metadata keys

        /// <summary>
        /// The key of the session variable holding the last payment attempt.
        /// </summary>
        public static string SessionToken { get; } = "ZENDATRA.PayPlug.Token";

        /// <summary>
        /// The hidden field name carrying the hosted payment method selection.
        /// </summary>
        public static string MethodFieldName { get; } = "isPayplugPayment";

        /// <summary>
        /// The hidden field name carrying the one click card recording consent.
        /// </summary>
        public static string SaveCardFieldName { get; } = "isPayplugSave";

        /// <summary>
        /// The custom value of a selection that does not save a card.
        /// </summary>
        public static string MethodCustomValue { get; } = "isPayplugPayment_Classic";

        /// <summary>
        /// The custom value of a selection that saves a card for one click payments.
        /// </summary>
        public static string SaveCardCustomValue { get; } = "isPayplugSave_Yes";

        /// <summary>
        /// The attribute holding the recorded PayPlug card identifier per customer and store.
        /// </summary>
        public static string SavedCardAttribute { get; } = "ZENDATRA.PayPlug.CardId";

        /// <summary>
        /// The attribute holding the PayPlug payment identifier on an order.
        /// </summary>
        public static string PaymentIdAttribute { get; } = "ZENDATRA.PayPlug.PaymentId";

        /// <summary>
        /// The cache key recording a refund submission in progress.
        /// </summary>
        public static string RefundInProgressCacheKey { get; } = "ZENDATRA.PayPlug.Refund.{0}";

        /// <summary>
        /// The metadata key carrying the order unique identifier.
        /// </summary>
        public static string MetadataOrderGuid { get; } = "melvevo_nop_order_guid";

        /// <summary>
        /// The metadata key carrying the customer unique identifier.
        /// </summary>
        public static string MetadataCustomerGuid { get; } = "melvevo_nop_customer_guid";

        /// <summary>
        /// The metadata key carrying the store identifier.
        /// </summary>
        public static string MetadataStoreId { get; } = "melvevo_nop_store_id";

        /// <summary>
        /// The metadata key carrying the capture mode used for the payment.
        /// </summary>
        public static string MetadataMode { get; } = "melvevo_nop_mode";

        #endregion

        #region Routes

        /// <summary>
        /// The route name of the redirect endpoint.
        /// </summary>
        public static string RedirectHandlerRoute { get; } = "Plugin.Payments.PayPlugPayment.Redirect";

        /// <summary>
        /// The url of the redirect endpoint.
        /// </summary>
        public static string RedirectHandlerUrl { get; } = "Plugins/PaymentPayPlugPayment/Redirect";

        /// <summary>
        /// The route name of the payment creation endpoint.
        /// </summary>
        public static string StartPaymentRoute { get; } = "Plugin.Payments.PayPlugPayment.StartPayment";

        /// <summary>
        /// The url of the payment creation endpoint.
        /// </summary>
        public static string StartPaymentUrl { get; } = "Plugins/PaymentPayPlugPayment/StartPayment";

        /// <summary>
        /// The route name of the payment return endpoint.
        /// </summary>
        public static string ReturnHandlerRoute { get; } = "Plugin.Payments.PayPlugPayment.Return";

        /// <summary>
        /// The url of the payment return endpoint.
        /// </summary>
        public static string ReturnHandlerUrl { get; } = "Plugins/PaymentPayPlugPayment/ConfirmOrder";

        /// <summary>
        /// The route name of the payment cancel endpoint.
        /// </summary>
        public static string CancelHandlerRoute { get; } = "Plugin.Payments.PayPlugPayment.Cancel";

        /// <summary>
        /// The url of the payment cancel endpoint.
        /// </summary>
        public static string CancelHandlerUrl { get; } = "Plugins/PaymentPayPlugPayment/CancelOrder";

        /// <summary>
        /// The route name of the webhook endpoint.
        /// </summary>
        public static string WebhookRoute { get; } = "Plugin.Payments.PayPlugPayment.Webhook";

        /// <summary>
        /// The url of the webhook endpoint.
        /// </summary>
        public static string WebhookUrl { get; } = "Plugins/PaymentPayPlugPayment/Webhook";

        /// <summary>
        /// The route name of the forget saved card endpoint.
        /// </summary>
        public static string ForgetCardRoute { get; } = "Plugin.Payments.PayPlugPayment.ForgetCard";

        /// <summary>
        /// The url of the forget saved card endpoint.
        /// </summary>
        public static string ForgetCardUrl { get; } = "Plugins/PaymentPayPlugPayment/ForgetCard";

        /// <summary>
        /// The route name of the diagnostic log endpoint.
        /// </summary>
        public static string ClientLogRoute { get; } = "Plugin.Payments.PayPlugPayment.ClientLog";

        /// <summary>
        /// The url of the diagnostic log endpoint.
        /// </summary>
        public static string ClientLogUrl { get; } = "Plugins/PaymentPayPlugPayment/ClientLog";

        /// <summary>
        /// The maximum length of a diagnostic log message.
        /// </summary>
        public static int ClientLogMaxLength { get; } = 700;

        #endregion

        #region Confirmation

        /// <summary>
        /// The number of order lookups after a successful payment.
        /// </summary>
        public static int OrderLookupRetries { get; } = 6;

        /// <summary>
        /// The delay in milliseconds between two order lookups.
        /// </summary>
        public static int OrderLookupDelayMs { get; } = 500;

        #endregion
    }
}
