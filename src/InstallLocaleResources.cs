/*
 * Builds the plugin's table of locale resource names with their English texts, then writes it to,
 * tops it up in, or deletes it from the localization service. GetResources is the single source:
 * it starts from a fixed map and adds generated entries for each payment method and each failure
 * code, so InstallAsync, UpdateAsync and UnInstallAsync all work on the same key set. InstallAsync
 * writes every entry, UpdateAsync writes only those with no text yet in the working language, and
 * UnInstallAsync deletes each key and then everything under a caller-given prefix. Services are
 * resolved from EngineContext at call time, so these methods need the engine to be running.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Installs, updates and removes the plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Display names of the payment methods, keyed by method id. GetResources turns each entry into
    /// both a name resource and a hint resource, so adding a method here adds both texts. Because
    /// the initializer uses the indexer, a repeated id keeps the last value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> _methodNames = new()
    {
        [PayPlugMethodId.Card] = "Credit card",
        [PayPlugMethodId.SavedCard] = "Saved card",
        [PayPlugMethodId.AmericanExpress] = "American Express",
        [PayPlugMethodId.Bancontact] = "Bancontact",
        [PayPlugMethodId.Ideal] = "iDEAL",
        [PayPlugMethodId.MyBank] = "MyBank",
        [PayPlugMethodId.Satispay] = "Satispay",
        [PayPlugMethodId.Scalapay] = "Scalapay",
        [PayPlugMethodId.Wero] = "Wero",
        [PayPlugMethodId.OneyX3WithFees] = "Oney 3x (with fees)",
        [PayPlugMethodId.OneyX4WithFees] = "Oney 4x (with fees)",
        [PayPlugMethodId.OneyX3WithoutFees] = "Oney 3x (without fees)",
        [PayPlugMethodId.OneyX4WithoutFees] = "Oney 4x (without fees)",
    };

    /// <summary>
    /// Readable reasons for the PayPlug failure codes, keyed by code. GetResources stores each one
    /// under the resource prefix followed by "Failure." and the code. For example, a code X becomes
    /// {prefix}Failure.X. The texts are written as lower-case clauses, not full sentences.
    /// </summary>
    private static readonly Dictionary<string, string> _failures = new()
    {
        [PayPlugFailureCode.ProcessingError] = "the payment could not be processed",
        [PayPlugFailureCode.CardDeclined] = "the card was declined",
        [PayPlugFailureCode.InsufficientFunds] = "the funds are insufficient",
        [PayPlugFailureCode.ThreeDsDeclined] = "the 3-D Secure authentication failed",
        [PayPlugFailureCode.IncorrectNumber] = "the card number is incorrect",
        [PayPlugFailureCode.FraudSuspected] = "the payment was refused as suspected fraud",
        [PayPlugFailureCode.MethodUnsupported] = "this payment method is not supported",
        [PayPlugFailureCode.CardSchemeMismatch] = "the card does not match the chosen scheme",
        [PayPlugFailureCode.CardExpirationPriorToLastInstallment] = "the card expires before the last instalment",
        [PayPlugFailureCode.Aborted] = "the payment was aborted",
        [PayPlugFailureCode.Timeout] = "the payment was not completed in time",
    };

    /// <summary>
    /// Gets every resource the plugin reads, with its English text
    /// </summary>
    public static IDictionary<string, string> GetResources()
    {
        // These are the fixed resources. Texts that contain {0} or {1} are format strings, so
        // whoever reads them must supply those arguments. The two Error.Invalid*ApiKey texts name
        // the same prefixes as PayPlugApiKey.TestPrefix and LivePrefix, so they must change
        // together with those constants.
        var resources = new Dictionary<string, string>
        {
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.UseSandbox"] = "Use sandbox (test mode)",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.TestApiKey"] = "Test secret key",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.LiveApiKey"] = "Live secret key",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.WebhookUrl"] = "Notification URL",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.TransactMode"] = "Transaction mode",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.PaymentFlow"] = "Payment flow",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.UseIntegratedPayment"] = "Card form integrated in the checkout",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.EnabledMethods"] = "Payment methods",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.OneyExpectedDeliveryDays"] = "Oney expected delivery (days)",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.CreateOrderMode"] = "Create the order",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.SkipPaymentInfo"] = "Skip the payment information page",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.Force3ds"] = "Force 3-D Secure",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.AllowSaveCard"] = "Allow saving cards",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.Description"] = "Payment description",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.RedirectionTip"] = "Redirection tip",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.AdditionalFee"] = "Additional fee",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.AdditionalFeePercentage"] = "Additional fee as a percentage",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.showDebugInfo"] = "Debug log",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Payments.PayPlugPayment.SerialNumber"] = "Serial number",
            ["Common.Test"] = "Test",
            ["Common.Live"] = "Live",
            ["Plugins.Payments.PayPlug.Warning.NoEurCurrency"] = "The store has no EUR currency: PayPlug only takes payments in euros.",
            ["Plugins.Payments.PayPlug.Warning.LocalHostWebhook"] = "The notification URL points at this machine: PayPlug cannot reach it from the internet.",
            ["Plugins.Payments.PayPlug.Warning.KeyIsNotConfigured"] = "The secret key of the selected mode is not configured.",
            ["Plugins.Payments.PayPlug.Warning.CaptureLaterNotSupported"] = "Capture later is not supported: payments are captured at once.",
            ["Plugins.Payments.PayPlug.Error.InvalidTestApiKey"] = "The test secret key must start with sk_test_.",
            ["Plugins.Payments.PayPlug.Error.InvalidLiveApiKey"] = "The live secret key must start with sk_live_.",
            ["Plugins.Payments.PayPlug.Success"] = "The settings have been saved.",
            ["PayPlugPayment.PaymentMethodDescription"] = "Pay by card or another method through PayPlug",
            ["PayPlugPayment.Error.PaymentMethodRequired"] = "Please choose a payment method.",
            ["Payments.PayPlugPayment.CardPlaceholder"] = "You will enter your payment details on the PayPlug secure page.",
            ["Payments.PayPlugPayment.RedirectionTipDefault"] = "You will be redirected to the PayPlug secure page to complete the payment.",
            ["Payments.PayPlugPayment.RedirectionTipDirectCheckoutDefault"] = "Choose a payment method, then confirm to pay securely with PayPlug.",
            ["MissingConfiguration"] = "The PayPlug payment method is not configured.",
            ["MissingCurrency"] = "PayPlug needs a EUR currency in the store.",
            ["EmptyCart"] = "Your shopping cart is empty.",
            ["NullShoppingCartTotal"] = "The order total cannot be calculated.",
            ["MinOrderSubtotalAmount"] = "The minimum order sub-total is {0}.",
            ["MinOrderTotalAmount"] = "The minimum order total is {0}.",
            ["MissingBillingAddress"] = "Please enter a billing address.",
            ["Enums.NopStation.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugErrorType.PaymentSessionExpired"] = "The payment session has expired. Please try again.",
            ["payment.paypalservicenotsupportcurrency"] = "The payment service does not support this currency.",
            ["Plugins.Payments.PayPlugPayment.Card.Missing"] = "The saved card is no longer available.",
            ["Plugins.Payments.PayPlugPayment.Notice.Expired"] = "The payment was not completed in time.",
            ["Plugins.Payments.PayPlugPayment.Notice.Canceled"] = "The payment was cancelled.",
            ["Plugins.Payments.PayPlugPayment.Notice.Refused"] = "The payment was refused: {0}.",
            ["Plugins.Payments.PayPlugPayment.Notice.Failed"] = "The payment was not completed.",
            [PayPlugDefaults.SelectedPaymentInfoShoppingCartEmptyLocaleKey] = "The shopping cart is empty.",
            [PayPlugDefaults.SelectedPaymentInfoOrderTotalEmptyLocaleKey] = "The order total cannot be calculated.",
            [PayPlugDefaults.SelectedPaymentInfoCardUnavailableLocaleKey] = "No saved card is available for this recurring payment.",
            [PayPlugDefaults.UseCardNoteLocaleKey] = "Used payment card",
            ["ZENDATRA.Plugin.Payments.PayPlug.BackToCheckout"] = "Back to checkout",
            ["ZENDATRA.Plugin.Payments.PayPlug.Retry"] = "Try to pay again",
            ["ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore"] = "Return to the store",
            ["ZENDATRA.Plugin.Payments.PayPlug.ReturnCustomerMessage"] = "The payment of order {0} was received. Please sign in to see your order.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.Api"] = "PayPlug refused the request: {0}",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.AsyncNoPayment"] = "No payment was found for this order.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.Cancelled"] = "The payment was cancelled.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.CannotPay"] = "Order {0} cannot be paid: its payment status is {1}.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.EmptyCartAfterPayment"] = "The payment was received but the shopping cart is empty: please contact the store.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.MissingBillingAddress"] = "Please enter a billing address before paying.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.MissingMode"] = "Please choose an available payment method.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.OrderCreation"] = "The order could not be created.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.OrderTotal"] = "The order total cannot be calculated.",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.PaymentRetrieval"] = "The payment could not be retrieved: {0}",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.Technical"] = "A technical error occurred: {0}",
            ["ZENDATRA.Plugin.Payments.PayPlug.Error.UnknownCustomer"] = "Customer {0} is unknown.",
        };

        // Each method adds two keys that PayPlugMethodId builds from its id. For example, the Wero
        // entry yields a name resource with the text "Wero" and a hint resource with the text
        // "Offer Wero at checkout". These writes use the indexer, so a generated key equal to a
        // fixed key above replaces the fixed text.
        foreach (var (id, name) in _methodNames)
        {
            resources[PayPlugMethodId.NameResourceKey(id)] = name;
            resources[PayPlugMethodId.HintResourceKey(id)] = $"Offer {name} at checkout";
        }

        // Failure texts are added last, so they also replace any identical key set earlier.
        foreach (var (code, reason) in _failures)
            resources[$"{PayPlugDefaults.ResourceStringsPrefix}Failure.{code}"] = reason;

        // A new dictionary is built on every call, so callers can change the result without
        // touching the static maps.
        return resources;
    }

    /// <summary>
    /// Adds the plugin's resources
    /// </summary>
    public static async Task InstallAsync()
    {
        // Writes the whole set in one call. UpdateAsync covers the case where only absent texts
        // should be added and edited ones left as they are.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetResources());
    }

    /// <summary>
    /// Adds the resources that are missing
    /// </summary>
    public static async Task UpdateAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Only the current working language is checked. A key that has a text in that language
        // counts as present, even if another language lacks it.
        var languageId = (await EngineContext.Current.Resolve<IWorkContext>().GetWorkingLanguageAsync()).Id;
        var missing = new Dictionary<string, string>();
        foreach (var (key, value) in GetResources())
        {
            // Asks for an empty string instead of the key when the resource is absent, and turns
            // off logging of the miss, so IsNullOrEmpty detects absence. A key stored with an
            // empty text is also treated as missing and gets rewritten.
            if (string.IsNullOrEmpty(await localizationService.GetResourceAsync(key, languageId, false, string.Empty, true)))
                missing[key] = value;
        }

        // The write is skipped when nothing is missing, for example on a second update right after
        // the first.
        if (missing.Any())
            await localizationService.AddOrUpdateLocaleResourceAsync(missing);
    }

    /// <summary>
    /// Removes the plugin's resources and those whose name starts with the prefix
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Deletes every key GetResources produces, so the set is rebuilt exactly as it is at
        // install time.
        foreach (var key in GetResources().Keys)
            await localizationService.DeleteLocaleResourcesAsync(key);

        // The caller-supplied prefix removes resources beyond the keys of GetResources. It is
        // passed on as given, with no check here.
        await localizationService.DeleteLocaleResourcesAsync(prefix);
    }
}
