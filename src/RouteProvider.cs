/*
 * Maps all seven routes of the plugin to actions of the PayPlugPayment controller, taking each
 * route name and URL pattern from PayPlugDefaults. The webhook route is registered on its bare
 * URL, while the other six routes are built on the language prefix returned by the base route
 * provider.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The slash is appended once here so that each prefixed pattern below reads as prefix
        // followed by its own URL, without every URL constant carrying its own separator.
        var languageRoutePattern = GetLanguageRoutePattern() + "/";

        // Unlike the routes below, the webhook has no language prefix, so its URL does not contain
        // a language segment.
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.WebhookRoute, pattern: PayPlugDefaults.WebhookUrl, defaults: new { controller = "PayPlugPayment", action = "Webhook" });
        // The controller value omits the Controller suffix, as MVC conventional routing expects,
        // so it resolves to PayPlugPaymentController.
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.RedirectHandlerRoute, pattern: languageRoutePattern + PayPlugDefaults.RedirectHandlerUrl, defaults: new { controller = "PayPlugPayment", action = "RedirectHandler" });
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.StartPaymentRoute, pattern: languageRoutePattern + PayPlugDefaults.StartPaymentUrl, defaults: new { controller = "PayPlugPayment", action = "StartPayment" });
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.ReturnHandlerRoute, pattern: languageRoutePattern + PayPlugDefaults.ReturnHandlerUrl, defaults: new { controller = "PayPlugPayment", action = "ReturnHandler" });
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.CancelHandlerRoute, pattern: languageRoutePattern + PayPlugDefaults.CancelHandlerUrl, defaults: new { controller = "PayPlugPayment", action = "CancelHandler" });
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.ForgetCardRoute, pattern: languageRoutePattern + PayPlugDefaults.ForgetCardUrl, defaults: new { controller = "PayPlugPayment", action = "ForgetCard" });
        endpointRouteBuilder.MapControllerRoute(name: PayPlugDefaults.ClientLogRoute, pattern: languageRoutePattern + PayPlugDefaults.ClientLogUrl, defaults: new { controller = "PayPlugPayment", action = "ClientLog" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => -100;
}
