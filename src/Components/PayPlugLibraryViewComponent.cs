/*
 * Decides whether to render the "PublicInfo" view at the end of the page body and returns empty
 * content in every other case. InvokeAsync applies three checks in order: the widget zone, the
 * current store's payment settings, and the route's controller name. Only when all three pass does
 * it optionally log a debug line and render the view.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Threading.Tasks;


namespace MelveVo.Plugin.Payments.PayPlugPayment.Components
{
    [ViewComponent(Name = "PayPlugLibrary")]
    public class PayPlugLibraryViewComponent : NopViewComponent
    {
        private readonly IPayPlugPaymentManager _payPlugPaymentManager;
        private readonly IStoreContext _storeContext;
        private readonly PayPlugPaymentSettings _settings;
        private readonly bool _debugEnabled;
        private readonly ZENDATRALogger _zendatraLogger;

        public PayPlugLibraryViewComponent(
            IPayPlugPaymentManager payPlugPaymentManager,
            IStoreContext storeContext,
            PayPlugPaymentSettings payPlugPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _payPlugPaymentManager = payPlugPaymentManager;
            _storeContext = storeContext;
            _settings = payPlugPaymentSettings;
            // Read once from the injected settings object, not from the per-store settings that
            // InvokeAsync loads, so the two can disagree.
            _debugEnabled = payPlugPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        private async Task DebugAsync(string message)
        {
            // The null check keeps a missing logger from throwing while debug is enabled.
            if (_debugEnabled && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            if (!string.Equals(widgetZone, PublicWidgetZones.BodyEndHtmlTagBefore,
                StringComparison.InvariantCultureIgnoreCase))
            {
                return Content("");
            }

            var storeScope = (await _storeContext.GetCurrentStoreAsync()).Id;
            // Settings are reloaded for the current store's Id, so a multi-store install can
            // enable the integrated flow per store.
            var settings = await _payPlugPaymentManager.LoadSettingsAsync(storeScope);

            // Only integrated flow needs the JS library
            if (settings.PaymentFlow != PaymentFlow.DirectCheckout || !settings.UseIntegratedPayment)
            {
                return Content("");
            }

            // Only on checkout pages.
            var controller = "";
            // A non-string route value makes the cast throw, and a missing key yields null; both
            // end up as "", which then fails the Checkout test below.
            try { controller = (string)RouteData.Values["controller"] ?? ""; } catch { controller = ""; }
            // This is a substring match that ignores case, so "OnePageCheckout" passes and
            // "ShoppingCart" does not.
            if (controller.IndexOf("Checkout", StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                return Content("");
            }

            // Checking the flag here skips building the message string when logging is off.
            if (_debugEnabled)
            {
                await DebugAsync("PayPlug integrated library injected on " + controller +
                                 " — src: " + PayPlugDefaults.IntegratedPaymentScriptUrl);
            }

            return await ViewAsync("PublicInfo");
        }
    }
}
