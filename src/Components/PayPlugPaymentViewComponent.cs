/*
 * Renders the PayPlug payment form during checkout. It loads the current store's plugin settings,
 * builds a PaymentInfoModel and passes it to the same resolved view on every exit path.
 * InvokeAsync runs its checks in a fixed order: license, API key, EUR currency, then cart, total,
 * minimum amounts and billing address. Any check that fails returns early with warnings, and the
 * cart checks are skipped only when the flow is integrated and orders are created before payment.
 * For the DirectCheckout flow, FillDirectCheckoutMethodsAsync converts the total to EUR cents,
 * asks the manager which methods are allowed and turns each into a method entry, attaching the
 * customer's saved card when one exists. Route URLs for starting payment, forgetting a card and
 * client logging are then added depending on the mode, the methods found and the debug flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Helpers;
using MelveVo.Plugin.Payments.PayPlugPayment.Models;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;


namespace MelveVo.Plugin.Payments.PayPlugPayment.Components;

[ViewComponent(Name = "PayPlugPayment")]
public class PayPlugPaymentViewComponent : NopViewComponent
{
    /* ───────────────────────────────────────────────── fields ── */
    private readonly IPayPlugPaymentManager _payPlugPaymentManager;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly Nop.Services.Directory.ICurrencyService _currencyService;
    private readonly Nop.Services.Customers.ICustomerService _customerService;
    private readonly Nop.Services.Orders.IOrderProcessingService _orderProcessingService;
    private readonly Nop.Services.Localization.ILocalizationService _localizationService;
    private readonly Nop.Services.Catalog.IPriceFormatter _priceFormatter;
    private readonly Nop.Core.IWorkContext _workContext;
    private readonly Nop.Core.IStoreContext _storeContext;
    private readonly Nop.Services.Helpers.IWebHelper _webHelper;
    private readonly Nop.Services.Logging.ILogger _nopLogger;
    private readonly Nop.Core.Domain.Orders.OrderSettings _orderSettings;
    private readonly PayPlugPaymentSettings _payPlugPaymentSettings;
    private readonly TestDataPlugin _testDataPlugin;

    /// <summary>
    /// Read once in the constructor from the injected settings, not from the per-store settings
    /// that InvokeAsync loads, so debug output follows the injected instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    /// <summary>
    /// Plugin's diagnostic logger.
    /// </summary>
    private readonly ZENDATRALogger         _zendatraLogger;

    public PayPlugPaymentViewComponent(
        IPayPlugPaymentManager payPlugPaymentManager,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        Nop.Services.Directory.ICurrencyService currencyService,
        Nop.Services.Customers.ICustomerService customerService,
        Nop.Services.Orders.IOrderProcessingService orderProcessingService,
        Nop.Services.Localization.ILocalizationService localizationService,
        Nop.Services.Catalog.IPriceFormatter priceFormatter,
        Nop.Core.IWorkContext workContext,
        Nop.Core.IStoreContext storeContext,
        Nop.Services.Helpers.IWebHelper webHelper,
        Nop.Services.Logging.ILogger logger,
        Nop.Core.Domain.Orders.OrderSettings orderSettings,
        PayPlugPaymentSettings payPlugPaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _payPlugPaymentManager = payPlugPaymentManager;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _currencyService = currencyService;
        _customerService = customerService;
        _orderProcessingService = orderProcessingService;
        _localizationService = localizationService;
        _priceFormatter = priceFormatter;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _nopLogger = logger;
        _orderSettings = orderSettings;
        _payPlugPaymentSettings = payPlugPaymentSettings;
        _testDataPlugin = vsn;

        _showDebugInfo = payPlugPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /* ───────────────────────────────────────── invoke ── */
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();


        // These store-specific settings drive every decision below, including the flow, the mode,
        // the API key and the saved-card options.
        var settings = await _payPlugPaymentManager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            PaymentFlow     = settings.PaymentFlow,

            RedirectionTip  = await GetRedirectionTipAsync(settings, store.Id)
        };

        // Resolved before any check so that every early return renders the same view, carrying
        // whatever warnings were added so far.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync(PayPlugDefaults.ShowFormViewPath);

        /* ---------- basic configuration checks ---------- */
        LicenseStatus licenseStatus;
        try
        {
            licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception vex)
        {
            // A failure while logging is swallowed so it cannot replace the original license
            // error.
            try { await _nopLogger.ErrorAsync(vex.Message, vex); } catch { }
            // A license lookup failure is treated as Registered, so the form continues instead of
            // showing a license warning.
            licenseStatus = LicenseStatus.Registered;
        }
        // Only these two statuses block the form; every other status falls through to the
        // configuration checks.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return await ViewAsync(viewPath, model);
        }

        if (string.IsNullOrWhiteSpace(_payPlugPaymentManager.GetApiKey(settings)))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("MissingConfiguration"));
            return await ViewAsync(viewPath, model);
        }

        // The EUR currency must exist because DirectCheckout converts the order total into EUR
        // cents further down.
        if (await _payPlugPaymentManager.GetEurCurrencyAsync() is null)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("MissingCurrency"));
            return await ViewAsync(viewPath, model);
        }

        // Any flow other than DirectCheckout is treated as the integrated path by the checks that
        // follow.
        bool directCheckout = settings.PaymentFlow == PaymentFlow.DirectCheckout;

        /*—— skip validation when flow = Integrated & mode = BeforePayment ——*/
        if (!directCheckout && settings.CreateOrderMode == CreateOrderMode.BeforePayment)
            return await ViewAsync(viewPath, model);

        /* ---------- verify cart ---------- */
        var customer = await _workContext.GetCurrentCustomerAsync();
        // Only ShoppingCart items for the current store are checked; wishlist items and other
        // stores' carts are not included.
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("EmptyCart"));
            return await ViewAsync(viewPath, model);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // Item1 is the nullable cart total; null means the total could not be calculated, which
        // stops the form below.
        var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).Item1;
        if (orderTotal is null)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("NullShoppingCartTotal"));
            return await ViewAsync(viewPath, model);
        }

            /* ---------- minimum-amount validation ---------- */
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // The configured minimum is stored in the primary store currency and is converted so
            // the message matches the currency the customer sees.
            var minSubtotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                _orderSettings.MinOrderSubtotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("MinOrderSubtotalAmount"),
                await _priceFormatter.FormatPriceAsync(minSubtotal, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                _orderSettings.MinOrderTotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("MinOrderTotalAmount"),
                await _priceFormatter.FormatPriceAsync(minTotal, true, false)));
        }

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress is null)
            model.Warnings.Add(await _localizationService.GetResourceAsync("MissingBillingAddress"));

        // Returns once if any of the accumulated warnings were added, so no payment methods or
        // URLs are built for an invalid cart.
        if (model.Warnings.Any())
            return await ViewAsync(viewPath, model);

        /* ───────────────── (B) DirectCheckout pipeline ──────────────── */
        if (directCheckout)
        {
            // orderTotal.Value is safe here because the null total already returned above.
            await FillDirectCheckoutMethodsAsync(model, settings,
                customer, store, cart, billingAddress, orderTotal.Value);
        }

        /* ---------- build the model ---------- */

        if (settings.CreateOrderMode==CreateOrderMode.AfterPayment)
        {
            // Only the AfterPayment mode gets a start-payment URL, built with the protocol of the
            // current request.
            model.StartPaymentUrl = Url.RouteUrl(PayPlugDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
        }

        // A saved-card entry can only exist after the DirectCheckout pipeline found a stored card,
        // so the forget URL appears only in that case.
        if (model.Methods.Any(m => m.IsSavedCard))
        {
            model.ForgetCardUrl = Url.RouteUrl(PayPlugDefaults.ForgetCardRoute, null, _webHelper.GetCurrentRequestProtocol());
        }

        // Client-side diagnostic log, only with integrated payment.
        if (_showDebugInfo && model.UseIntegratedPayment)
        {
            model.ClientLogUrl = Url.RouteUrl(
                PayPlugDefaults.ClientLogRoute, null, _webHelper.GetCurrentRequestProtocol());
        }

        string cartControllerName="";

        try
        {
            // A missing route value gives null and becomes an empty string; a value that is not a
            // string throws on the cast and is caught below.
            cartControllerName  = (string?)RouteData.Values["controller"] ?? "";
        }
        catch 
        {
            cartControllerName = "";
        }


        // Any controller name other than this one, including an empty name, marks the form as
        // running inside an external checkout plugin.
        if (!cartControllerName.Equals("SopCheckoutState", StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }

        if (_showDebugInfo)
        {
            await PPLog(
                $"InvokeAsync ControllerName={cartControllerName}   " +
                $"Flow={settings.PaymentFlow}  Mode={settings.CreateOrderMode}  " +
                $"StartPaymentUrl={model.StartPaymentUrl}  " +
                $"Total={orderTotal}  Methods={model.Methods.Count}");
        }

        return await ViewAsync(viewPath, model);
    }


    /// <summary>
    /// Writes a debug message to <see cref="ZENDATRALogger"/> when debug info is enabled.
    /// </summary>
    private async Task PPLog(string message)
    {
        // Checks both the debug flag and the logger instance, so callers need no guard of their
        // own.
        if (!_showDebugInfo || _zendatraLogger is null) return;
        await _zendatraLogger.LogMessageAsync(message);
    }
    /* ─────────────────────────────────────────────────────────────────────
       *DirectCheckout* → pre-compute allowed methods & saved-card flag.
       -------------------------------------------------------------- */
    private async Task FillDirectCheckoutMethodsAsync(
        PaymentInfoModel               model,
        PayPlugPaymentSettings         settings,
        Nop.Core.Domain.Customers.Customer customer,
        Nop.Core.Domain.Stores.Store    store,
        IList<ShoppingCartItem>        cart,
        Nop.Core.Domain.Common.Address? billingAddress,
        decimal orderTotal)   // в nop ShoppingCartTotal = decimal
    {
        /* amount, mode */
        model.TestMode          = _payPlugPaymentManager.IsTestMode(settings);
        // Set before the conversion that can fail, so these flags stay on the model even when the
        // method list is abandoned.
        model.UseIntegratedPayment = settings.UseIntegratedPayment;

        long amountEurCents;
        try
        {
            // On failure the method returns with Methods empty and SelectedMethod unset;
            // InvokeAsync still renders the form, and with no saved-card entry no forget-card URL
            // is built.
            amountEurCents   = await _payPlugPaymentManager.ToEurCentsAsync(orderTotal);
        }
        catch (Exception ex)
        {
            await _nopLogger.ErrorAsync($"FillDirectCheckoutMethodsAsync fail: {ex.Message}", ex);
            return;            // показ формы пропустит блок методов
        }

        /* авторизованные payment-методы */
        bool isRecurring = await _payPlugPaymentManager.IsRecurringCartAsync(cart);
        IList<string> methodIds;
        try
        {
            methodIds    = await _payPlugPaymentManager.GetPaymentMethodsAsync(
                                   settings, store, customer,
                                   cart, amountEurCents, billingAddress, isRecurring);
        }
        catch (Exception ex)
        {
            // A failure here leaves Methods empty, just like the conversion failure, and the form
            // is shown without method choices.
            await _nopLogger.ErrorAsync($"GetAvailableMethodsAsync fail: {ex.Message}", ex);
            return;            // показ формы пропустит блок методов
        }

        bool isRegistered = await _customerService.IsRegisteredAsync(customer);

        /*     cards → сохранённая */
        PayPlugSavedCard? savedCard = null;
        // The saved card is loaded only when the allowed list includes the saved-card id, which
        // avoids a lookup when it cannot be offered.
        if (methodIds.Contains(PayPlugMethodId.SavedCard))
        {
            savedCard = await _payPlugPaymentManager
                             .GetSavedCardAsync(customer, store, settings);
        }

        /*     обычные методы */
        foreach (var id in methodIds)
        {
            // Each id becomes an entry named by its localized resource, keeping the manager's
            // order, which decides the default selection.
            var m = new PayPlugMethodModel
            {
                Id   = id,
                Name = await _localizationService.GetResourceAsync(PayPlugMethodId.NameResourceKey(id))
            };
            // A blank resource name falls back to the raw method id so the entry never shows an
            // empty label.
            if (string.IsNullOrWhiteSpace(m.Name)) m.Name = id;

            if (PayPlugMethodId.IsSavedCard(id))
            {
                // A saved-card id with no stored card is dropped instead of being shown without
                // card details.
                if (savedCard is null)
                    continue;

                m.IsSavedCard = true;
                m.Description = savedCard.Display;
            }
            /* ── card: integrated → поля на форме; hosted → надпись ── */
            else if (PayPlugMethodId.IsCard(id))
            {
                m.ShowCardFields = settings.UseIntegratedPayment;
                // Saving is offered only when allowed by settings, for a registered customer and a
                // non-recurring cart; for example, a registered customer with a recurring cart
                // gets false.
                m.ShowSaveCard   = settings.AllowSaveCard
                                && isRegistered
                                && !isRecurring;
                // In hosted mode no card fields are shown, so the placeholder text describes the
                // redirection instead.
                if (!settings.UseIntegratedPayment)
                    m.Description = await _localizationService
                        .GetResourceAsync("Payments.PayPlugPayment.CardPlaceholder");
            }
            else
            {
                // Every other method gets the same placeholder text as a hosted card.
                m.Description = await _localizationService
                    .GetResourceAsync("Payments.PayPlugPayment.CardPlaceholder");
            }

            model.Methods.Add(m);
        }

        // Pre-selects the first entry that survived the filtering; with no entries this is null.
        model.SelectedMethod = model.Methods.FirstOrDefault()?.Id;

        if (_showDebugInfo)
        {
            await PPLog("DirectCheckout context:\n" +
                       $" Amount={amountEurCents}  recurring={isRecurring}  " +
                       $"IsSavedCard={isRegistered}  CardId={savedCard?.Id}  " +
                       $"UseIntegrated?={settings.UseIntegratedPayment}  " +
                       $"Methods=[{string.Join(',', model.Methods.Select(m => m.Id))}]");
        }
    }

    /* ────────────────────────────────────────────────────────────────────
       Returns the redirection tip:
       –  the configured localized setting text, as is;
       –  otherwise the built-in default message (HTML-escaped, wrapped).
       ────────────────────────────────────────────────────────────────── */
    private async Task<string> GetRedirectionTipAsync(
        PayPlugPaymentSettings settings,
        int storeId)
    {
        var language =  await _workContext.GetWorkingLanguageAsync();

        // With returnDefaultValue, a language that has no translation falls back to the setting's
        // default value before the resource fallback is used.
        var tip = await _localizationService.GetLocalizedSettingAsync(
                       settings,
                       s => s.RedirectionTip,
                       language.Id, storeId,
                       returnDefaultValue: true,
                       ensureTwoPublishedLanguages: true);
        // Configured tip text is returned unescaped, so any HTML in the setting is rendered as it
        // is.
        if (!string.IsNullOrWhiteSpace(tip))
            return tip;

        // The default resource key depends on the flow: DirectCheckout has its own default text,
        // and every other flow shares one.
        tip = await _localizationService.GetResourceAsync(
                          settings.PaymentFlow == PaymentFlow.DirectCheckout
                              ? "Payments.PayPlugPayment.RedirectionTipDirectCheckoutDefault"
                              : "Payments.PayPlugPayment.RedirectionTipDefault");
        // Resource text is HTML-encoded and wrapped in a div, and a blank resource yields an empty
        // string so no empty wrapper is rendered.
        return string.IsNullOrWhiteSpace(tip)
                ? ""
                : $"""<div class="pp-tip-html" dir="auto">{WebUtility.HtmlEncode(tip)}</div>""";
    }
}
