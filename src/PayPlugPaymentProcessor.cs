/*
 * Makes the PayPlug gateway available in nopCommerce as both a payment method and a widget,
 * handing capture, refund, void, recurring charges and settings lookup to IPayPlugPaymentManager.
 * Checkout follows one of two paths chosen by CreateOrderMode in the store's settings. In
 * AfterPayment mode, ProcessPaymentAsync accepts the order only if its guid matches a single-use
 * guid kept in the HTTP session. In the other mode the order is saved as pending, and
 * PostProcessPaymentAsync then redirects the browser to the plugin's redirect handler. Install,
 * update and uninstall keep the settings, locale resources and the active payment and widget lists
 * in step, and debug messages go out only when showDebugInfo was set at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPlugPayment.Components;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.PayPlugPayment
{
    /// <summary>
    /// Implements both IPaymentMethod and IWidgetPlugin, so one instance serves checkout calls and
    /// also places the PayPlug library view component on public pages.
    /// </summary>
    public class PayPlugPaymentProcessor(
        IHttpContextAccessor httpContextAccessor,
        INopUrlHelper nopUrlHelper,
        IPayPlugPaymentManager payPlugPaymentManager,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        PayPlugPaymentSettings payPlugPaymentSettings,
        ZENDATRALogger zendatraLogger
        )
        : BasePlugin, IPaymentMethod, IWidgetPlugin
    {

        private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;

        private readonly INopUrlHelper _nopUrlHelper = nopUrlHelper;

        private readonly IPayPlugPaymentManager _payPlugPaymentManager = payPlugPaymentManager;

        private readonly ILocalizationService _localizationService = localizationService;

        private readonly IOrderTotalCalculationService _orderTotalCalculationService = orderTotalCalculationService;

        private readonly ISettingService _settingService = settingService;

        private readonly IStoreContext _storeContext = storeContext;

        private readonly IWebHelper _webHelper = webHelper;

        private readonly ILogger _logger = logger;

        /// <summary>
        /// These injected settings drive PaymentMethodType, SkipPaymentInfo, the fee and the form
        /// parsing, while the checkout paths reload settings per store through the manager.
        /// </summary>
        private readonly PayPlugPaymentSettings _payPlugPaymentSettings = payPlugPaymentSettings;

        /// <summary>
        /// The bool is copied once when the instance is built, so a later change to the settings
        /// flag does not reach an existing instance.
        /// </summary>
        private readonly bool _showDebugInfo = payPlugPaymentSettings.showDebugInfo;


        private readonly ZENDATRALogger _zendatraLogger = zendatraLogger;

        /// <summary>
        /// Does nothing when debug is off or no logger was injected. Callers that build
        /// interpolated messages also test _showDebugInfo first, so the string is never formatted
        /// when it would be dropped.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_showDebugInfo || _zendatraLogger == null)
                return;
            await _zendatraLogger.LogMessageAsync(message: message);
        }

        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var settings = await _payPlugPaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
            // Settings come from the request's store, not from the injected settings, so each
            // store can choose its own order mode.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return await ProcessAfterPaymentAsync(processPaymentRequest);

            // In the before-payment mode the order is always accepted as Pending. The customer
            // pays later, after the redirect done in PostProcessPaymentAsync.
            return new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };
        }

        /// <summary>
        /// Accepts the order only if the session holds a guid equal to the order guid. A mismatch,
        /// an empty or missing token, or any exception gives the result an error, which makes
        /// nopCommerce reject the order.
        /// </summary>
        private async Task<ProcessPaymentResult> ProcessAfterPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };
            try
            {
                var httpSession = _httpContextAccessor.HttpContext?.Session;
                // Without an HTTP context or session the guid stays Guid.Empty, which can never
                // pass the check below.
                var savedOrderGuid = httpSession != null ? await httpSession.GetAsync<Guid>(PayPlugDefaults.SessionToken) : Guid.Empty;

                // The token is removed before the comparison, so it works once. A second call for
                // the same order guid finds no token and fails.
                if (httpSession != null)
                    await httpSession.RemoveAsync(PayPlugDefaults.SessionToken);

                // The Guid.Empty test stops an order whose guid is empty from matching a missing
                // token.
                if (savedOrderGuid != Guid.Empty && processPaymentRequest.OrderGuid == savedOrderGuid)
                    return result;

                var errorMessage = await _localizationService.GetResourceAsync("Enums.NopStation.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugErrorType.PaymentSessionExpired");
                result.AddError(errorMessage);

                // The log records the amount and customer id, so a payment that may already be
                // taken without an order can be traced.
                var logMessage = $"The OrderGuid {processPaymentRequest.OrderGuid} does not match the initial token guid {savedOrderGuid}. It is impossible to process the payment. There are {processPaymentRequest.OrderTotal} to capture. The customer Id is {processPaymentRequest.CustomerId}";
                await _logger.ErrorAsync(logMessage);
                await LogDebugAsync(logMessage);
            }
            catch (Exception ex)
            {
                var errorMessage = await _localizationService.GetResourceAsync("Enums.NopStation.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugErrorType.PaymentSessionExpired");
                result.AddError(errorMessage);

                // The exception is logged with the order guid, and the customer sees the same
                // session-expired text as on a mismatch.
                await _logger.ErrorAsync($"The OrderGuid {processPaymentRequest.OrderGuid} processing leads to the following error", ex);
            }

            return result;
        }


        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // A null request or a request without an order returns quietly, with no redirect.
            var order = postProcessPaymentRequest?.Order;
            if (order == null)
            {
                return;
            }

            var settings = await _payPlugPaymentManager.LoadSettingsAsync(order.StoreId);
            // After-payment orders are already paid when created, so there is nothing to redirect
            // to.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            {
                return;
            }

            // Builds an absolute URL with the current request's protocol and the order id as a
            // route value, for the handler that starts the PayPlug payment.
            var redirectUrl = _nopUrlHelper.RouteUrl(PayPlugDefaults.RedirectHandlerRoute, new { orderId = order.Id }, _webHelper.GetCurrentRequestProtocol());

            if (_showDebugInfo)
                await LogDebugAsync($"PayPlugPaymentProcessor.PostProcessPaymentAsync, OrderId={order.Id}, redirect={redirectUrl}");

            // Sets the redirect on the current response, which sends the customer to the handler
            // once checkout finishes.
            _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
        }


        /// <summary>
        /// Every uncertain case shows the method: an empty cart, a null total, no EUR currency, or
        /// any exception all return false. Only a known EUR cent amount outside the limits hides
        /// it.
        /// </summary>
        public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            try
            {
                if (cart == null || cart.Count == 0)
                    return false;

                var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
                if (cartTotal is null)
                    return false;

                var eurCurrency = await _payPlugPaymentManager.GetEurCurrencyAsync();
                if (eurCurrency is null)
                    return false;

                var amountCents = await _payPlugPaymentManager.ToEurCentsAsync(cartTotal.Value);
                // Both bounds are inclusive. If MinAmountCents were 100 and ToEurCentsAsync
                // returned 80, then 80 < 100 and the method is hidden, while an amount of exactly
                // 100 is shown.
                var hide = amountCents < PayPlugDefaults.MinAmountCents || amountCents > PayPlugDefaults.MaxAmountCents;
                if (hide && _showDebugInfo)
                    await LogDebugAsync($"PayPlugPayment.HidePaymentMethodAsync: hidden, cart amount={amountCents} cents outside [{PayPlugDefaults.MinAmountCents}; {PayPlugDefaults.MaxAmountCents}]");

                return hide;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// nopCommerce applies AdditionalFee either as a fixed amount or as a percentage of the
        /// cart, depending on AdditionalFeePercentage.
        /// </summary>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
            => await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart, _payPlugPaymentSettings.AdditionalFee, _payPlugPaymentSettings.AdditionalFeePercentage);


        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
            => await _payPlugPaymentManager.CaptureAsync(capturePaymentRequest);

        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
            => await _payPlugPaymentManager.RefundAsync(refundPaymentRequest);

        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
            => await _payPlugPaymentManager.VoidAsync(voidPaymentRequest);


        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // A request with no initial order is the first order of a subscription, so it goes
            // through the normal checkout path.
            if (processPaymentRequest.InitialOrder is null)
                return await ProcessPaymentAsync(processPaymentRequest);

            var result = new ProcessPaymentResult();
            var initialOrder = processPaymentRequest.InitialOrder;
            try
            {
                var settings = await _payPlugPaymentManager.LoadSettingsAsync(initialOrder.StoreId);
                // Later cycles charge through the manager using the initial order and its store's
                // settings. No customer session is involved.
                var payment = await _payPlugPaymentManager.CreateRecurringPaymentAsync(processPaymentRequest, initialOrder, settings);
                // The mapped status picks the branch below. Paid and Pending have their own
                // branches, failures set the failed flag, and any other status leaves the order
                // Pending.
                var status = PayPlugPaymentStatus.FromPayment(payment);

                if (_showDebugInfo)
                    await LogDebugAsync($"PayPlugPaymentProcessor.ProcessRecurringPaymentAsync, cycle for order #{initialOrder.Id}, guid={processPaymentRequest.OrderGuid}, paymentId={payment?.Id}, status={status}");

                result.AuthorizationTransactionId = payment?.Id;
                result.AuthorizationTransactionResult = status;
                result.AuthorizationTransactionCode = string.Empty;
                // The card id from the new payment is used when present. Otherwise the
                // subscription keeps the id already stored on the initial order.
                result.SubscriptionTransactionId = payment?.Card?.Id ?? initialOrder.SubscriptionTransactionId;

                if (status == PayPlugPaymentStatus.Paid)
                {
                    // A paid cycle is authorized and captured in one step, so both transaction ids
                    // are the same PayPlug payment id.
                    result.CaptureTransactionId = payment.Id;
                    result.CaptureTransactionResult = status;
                    result.NewPaymentStatus = PaymentStatus.Paid;
                }
                else if (status == PayPlugPaymentStatus.Pending)
                {
                    // A payment still pending at PayPlug is recorded as Authorized, so a later
                    // capture can complete it.
                    result.NewPaymentStatus = PaymentStatus.Authorized;
                }
                else if (PayPlugPaymentStatus.IsFailure(status))
                {
                    // RecurringPaymentFailed marks the cycle as failed. The error carries the
                    // PayPlug failure code and message when there are any.
                    result.RecurringPaymentFailed = true;
                    result.AddError($"Recurring cycle payment: id {payment?.Id}: {status}, {payment?.Failure?.Code}: {payment?.Failure?.Message}");
                }
                else
                {
                    result.NewPaymentStatus = PaymentStatus.Pending;
                }

                // The note is written on the initial order for every status reached inside the
                // try, failures included.
                await _payPlugPaymentManager.SaveOrderNoteAsync(initialOrder, $"Recurring cycle payment: id {payment?.Id}, guid {processPaymentRequest.OrderGuid}, paid {PayPlugMoney.Format(payment?.Amount, payment?.Currency)}, status {status}.");
            }
            catch (Exception ex)
            {
                result.RecurringPaymentFailed = true;
                // The inner exception's message is preferred for the error, because it usually
                // carries the underlying cause. The full exception is still logged.
                result.AddError(ex.InnerException is not null ? ex.InnerException.Message : ex.Message);
                await _logger.ErrorAsync($"PayPlugPaymentProcessor.ProcessRecurringPayment, cycle for order #{initialOrder.Id}, {ex.Message}", ex);
                // A failure note is also written on the initial order, so the subscription history
                // shows cycles that threw.
                await _payPlugPaymentManager.SaveOrderNoteAsync(initialOrder, $"Recurring cycle payment failed: {ex.Message}");
            }
            return result;
        }

        public async Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
            => await _payPlugPaymentManager.CancelRecurringPaymentAsync(cancelPaymentRequest);


        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            // A null order throws rather than returning false.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var settings = await _payPlugPaymentManager.LoadSettingsAsync(order.StoreId);
            // Only BeforePayment orders can be retried.
            return settings.CreateOrderMode == CreateOrderMode.BeforePayment;
        }


        public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            var warnings = new List<string>();
            if (form == null)
                return warnings;

            // Only the direct checkout flow posts a payment-method field. Other flows never
            // produce warnings here.
            if (_payPlugPaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
                return warnings;

            // A missing field gives no warning, but a field that is present and blank does.
            if (!form.ContainsKey(PayPlugDefaults.MethodFieldName))
                return warnings;

            var method = form[PayPlugDefaults.MethodFieldName].ToString();
            if (string.IsNullOrWhiteSpace(method))
                warnings.Add(await _localizationService.GetResourceAsync("PayPlugPayment.Error.PaymentMethodRequired"));

            return warnings;
        }


        public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            var paymentInfo = new ProcessPaymentRequest();
            if (form == null)
                return paymentInfo;

            if (_payPlugPaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
                return paymentInfo;

            // If no method is posted, the save-card choice is ignored too and the request carries
            // no custom values.
            var methodVal = form[PayPlugDefaults.MethodFieldName].ToString();
            if (string.IsNullOrWhiteSpace(methodVal))
                return paymentInfo;

            paymentInfo.CustomValues.Add(new CustomValue(
                PayPlugDefaults.MethodCustomValue,
                methodVal.Trim(),
                CustomValueDisplayLocation.AllFrontOffice, false));

            var saveCardVal = form[PayPlugDefaults.SaveCardFieldName].ToString();
            if (!string.IsNullOrWhiteSpace(saveCardVal))
            {
                // The check is a case-insensitive substring match, and the one-time and legacy
                // values both become the one-time element. The custom value is therefore the same
                // whichever form version posted it.
                if (saveCardVal.Contains(PayPlugDefaults.SaveCardOneTimeElement, StringComparison.OrdinalIgnoreCase)
                    || saveCardVal.Contains(PayPlugDefaults.SaveCardLegacyElement, StringComparison.OrdinalIgnoreCase))
                {
                    paymentInfo.CustomValues.Add(new CustomValue(
                        PayPlugDefaults.SaveCardCustomValue,
                        PayPlugDefaults.SaveCardOneTimeElement,
                        CustomValueDisplayLocation.AllFrontOffice, false));
                }
            }

            if (_showDebugInfo)
                await LogDebugAsync($"PayPlugPaymentProcessor.GetPaymentInfoAsync, method={methodVal}, saveCard={saveCardVal}");

            return paymentInfo;
        }

        /// <summary>
        /// Both versions are ignored. Every update reapplies the locale resources and makes sure
        /// the widget is active.
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            await InstallLocaleResources.UpdateAsync();
            await EnsureWidgetIsActiveAsync();
        }

        private async Task EnsureWidgetIsActiveAsync()
        {
            // WidgetSettings is resolved from the engine at call time and changed in memory, then
            // saved only when the name was missing, so the name is never added twice.
            var settings = EngineContext.Current.Resolve<WidgetSettings>();
            if (!settings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                settings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(settings);
            }
        }


        public async Task<string> GetPaymentMethodDescriptionAsync()
            => await _localizationService.GetResourceAsync("PayPlugPayment.PaymentMethodDescription");


        public Type GetPublicViewComponent()
            => typeof(PayPlugPaymentViewComponent);


        /// <summary>
        /// Gets a value indicating whether capture is supported.
        /// </summary>
        public bool SupportCapture => true;

        /// <summary>
        /// Gets a value indicating whether partial refund is supported.
        /// </summary>
        public bool SupportPartiallyRefund => true;

        /// <summary>
        /// Gets a value indicating whether refund is supported.
        /// </summary>
        public bool SupportRefund => true;

        /// <summary>
        /// Gets a value indicating whether void is supported.
        /// </summary>
        public bool SupportVoid => true;

        /// <summary>
        /// Gets a recurring payment type of payment method.
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.Manual;

        /// <summary>
        /// Gets a payment method type.
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            get
            {
                // Redirection applies only when the order mode is not AfterPayment and the flow is
                // not DirectCheckout. Every other combination is Standard.
                if (_payPlugPaymentSettings.CreateOrderMode != CreateOrderMode.AfterPayment && _payPlugPaymentSettings.PaymentFlow != PaymentFlow.DirectCheckout)
                    return PaymentMethodType.Redirection;

                return PaymentMethodType.Standard;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin.
        /// </summary>
        public bool SkipPaymentInfo
        {
            get
            {
                // The payment info page is skipped only for hosted checkout with after-payment
                // orders, and only when the setting asks for it. All three conditions must hold.
                return _payPlugPaymentSettings.PaymentFlow == PaymentFlow.HostedCheckout
                    && _payPlugPaymentSettings.CreateOrderMode == CreateOrderMode.AfterPayment
                    && _payPlugPaymentSettings.SkipPaymentInfo;
            }
        }

        /// <summary>
        /// Gets a list of widget zones where this plugin should be displayed.
        /// </summary>
        public Task<IList<string>> GetWidgetZonesAsync()
            => Task.FromResult<IList<string>>(new List<string>
            {
                PublicWidgetZones.BodyEndHtmlTagBefore
            });

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store.
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone.</param>
        /// <returns>View component type.</returns>
        public Type GetWidgetViewComponent(string widgetZone)
            => typeof(PayPlugLibraryViewComponent);

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area.
        /// </summary>
        public bool HideInWidgetList => true;


        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            // The defaults are saved under store id 0, the shared scope that stores without their
            // own values fall back to. Sandbox is on and both API keys are empty, so live payments
            // need configuration first.
            await _settingService.SaveSettingAsync(new PayPlugPaymentSettings
            {
                UseSandbox = true,
                TestApiKey = string.Empty,
                LiveApiKey = string.Empty,
                TransactMode = TransactMode.AuthorizeAndCapture,
                CreateOrderMode = CreateOrderMode.AfterPayment,
                PaymentFlow = PaymentFlow.DirectCheckout,
                UseIntegratedPayment = true,
                EnabledMethods = "card,applepay,oney,bancontact,satispay,googlepay,alma,twint",
                SkipPaymentInfo = true,
                Force3ds = false,
                AllowSaveCard = false,
                OneyExpectedDeliveryDays = 7,
                Description = "Pay with your card via Pay+Plug (Visa, Mastercard and more), powered by Pay+Plug.",
                RedirectionTip = string.Empty,
                AdditionalFee = decimal.Zero,
                AdditionalFeePercentage = false,
                showDebugInfo = false,
                SerialNumber = string.Empty
            }, 0);

            // The method is added to the active payment list only if its system name is missing,
            // so reinstalling does not add a duplicate.
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await EnsureWidgetIsActiveAsync();
            // The base install runs last, after the settings and active lists are in place.
            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Removes the locale resources under the plugin's resource prefix.
            await InstallLocaleResources.UnInstallAsync("PayPlugPayment");

            // Deletes the plugin's stored settings, including the API keys.
            await _settingService.DeleteSettingAsync<PayPlugPaymentSettings>();

            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            // This undoes the install step: the system name leaves the active payment list, and
            // the settings are saved only when it was there.
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            // The same removal is done for the active widget list, which install and update both
            // fill.
            var settings = EngineContext.Current.Resolve<WidgetSettings>();
            if (settings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                settings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(settings);
            }

            await base.UninstallAsync();
        }

        public override string GetConfigurationPageUrl()
        {
            // No slash is inserted, so the URL depends on GetStoreLocation ending with one.
            return $"{_webHelper.GetStoreLocation()}Admin/PayPlugPaymentSettings/Configure";
        }
    }
}
