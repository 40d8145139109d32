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
        public static string ApiBaseUrl { get; } = Environment.GetEnvironmentVariable("PAYPLUG_API_BASE_URL") ?? "https://api.payplug.com";

        /// <summary>
        /// The PayPlug REST API version.
        /// </summary>
        public static string ApiVersion { get; } = "2019-08-06";

        /// <summary>
        /// The User-Agent header of outgoing API calls.
        /// </summary>
        public static string UserAgent { get; } = "MelveVo-PayPlug/" + PluginLog.ReleaseVersion + " (nopCommerce)";

        /// <summary>
        /// The authentication scheme of the secret API key.
        /// </summary>
        public static string AuthenticationScheme { get; } = "Bearer";

        /// <summary>
        /// The media type of API requests and responses.
        /// </summary>
        public static string JsonMediaType { get; } = "application/json";

        /// <summary>
        /// The header carrying the API version.
        /// </summary>
        public static string ApiVersionHeader { get; } = "PayPlug-Version";

        /// <summary>
        /// The header carrying the user agent.
        /// </summary>
        public static string UserAgentHeader { get; } = "User-Agent";

        /// <summary>
        /// The payments endpoint.
        /// </summary>
        public static string PaymentsEndpoint { get; } = "/v1/payments/";

        /// <summary>
        /// The saved cards endpoint.
        /// </summary>
        public static string CardsEndpoint { get; } = "/v1/cards/";

        /// <summary>
        /// The message of a call made without API key.
        /// </summary>
        public static string ApiKeyMissing { get; } = "The PayPlug API key is not configured.";

        /// <summary>
        /// The prefix of payment identifiers.
        /// </summary>
        public static string PaymentIdPrefix { get; } = "pay_";

        /// <summary>
        /// The prefix of saved card identifiers.
        /// </summary>
        public static string SavedCardIdPrefix { get; } = "card_";

        /// <summary>
        /// The PayPlug integrated payment javascript library.
        /// </summary>
        public static string IntegratedPaymentScriptUrl { get; } = ApiBaseUrl + "/js/1.2/form.js";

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
        /// The form value of a selection that saves the card of this payment.
        /// </summary>
        public static string SaveCardOneTimeElement { get; } = "save_card_one_time";

        /// <summary>
        /// The form value of a save-card check box of earlier forms.
        /// </summary>
        public static string SaveCardLegacyElement { get; } = "true";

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

        #region Descriptions, resources and views

        /// <summary>
        /// The placeholder of the payment amount in the payment description.
        /// </summary>
        public static string DescriptionAmountPlaceholder { get; } = "{AMOUNT}";

        /// <summary>
        /// The payment description used when none is configured.
        /// </summary>
        public static string DefaultDescription { get; } = "Order {AMOUNT}";

        /// <summary>
        /// The prefix of the plugin's resource strings.
        /// </summary>
        public static string ResourceStringsPrefix { get; } = "Plugins.Payments.PayPlugPayment.";

        /// <summary>
        /// The resource of an empty shopping cart.
        /// </summary>
        public static string SelectedPaymentInfoShoppingCartEmptyLocaleKey { get; } = "Plugins.Payments.PayPlugPayment.SelectedPaymentInfo.ShoppingCartEmpty";

        /// <summary>
        /// The resource of a shopping cart without total.
        /// </summary>
        public static string SelectedPaymentInfoOrderTotalEmptyLocaleKey { get; } = "Plugins.Payments.PayPlugPayment.SelectedPaymentInfo.OrderTotalEmpty";

        /// <summary>
        /// The resource of a recurring order without saved card.
        /// </summary>
        public static string SelectedPaymentInfoCardUnavailableLocaleKey { get; } = "Plugins.Payments.PayPlugPayment.SelectedPaymentInfo.CardUnavailable";

        /// <summary>
        /// The resource naming the card used on an order.
        /// </summary>
        public static string UseCardNoteLocaleKey { get; } = "Plugins.Payments.PayPlugPayment.UseCardNote";

        /// <summary>
        /// The view of the checkout payment form.
        /// </summary>
        public static string ShowFormViewPath { get; } = "PaymentInfo";

        /// <summary>
        /// The source named in the plugin's log file.
        /// </summary>
        public static string ZendatraLogSource { get; } = "PayPlugPaymentManager";

        /// <summary>
        /// The PayPlug delivery types of an address.
        /// </summary>
        public static class DeliveryType
        {
            public const string BillingAddress = "BILLING";
            public const string NewAddress = "NEW";
            public const string ShipToStore = "SHIP_TO_STORE";
            public const string Other = "OTHER";
        }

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
