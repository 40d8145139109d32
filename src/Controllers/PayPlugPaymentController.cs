/*
 * Takes nopCommerce checkouts through PayPlug in two ways: RedirectHandler pays an order that
 * already exists and is still pending, while StartPayment pays the cart before any order exists.
 * For cart payments it reserves a new order GUID and stores "orderGuid|paymentId" as a customer
 * attribute, which later requests read back through GetSavedPaymentIdAsync. PayPlug sends the
 * browser back to ReturnHandler or CancelHandler with the customer and order GUIDs in the route,
 * and sends server callbacks to Webhook. Those handlers find the payment, confirm that its
 * metadata names the same order GUID, and then either apply it to the existing order or create the
 * order through CreateOrderFromPaymentAsync, which holds a lock per order GUID. Every path that
 * has both an order and a payment hands them to the manager's CheckPaymentAsync.
 */
using System.Text;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayPlugPayment.Helpers;
using MelveVo.Plugin.Payments.PayPlugPayment.Models;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Controllers;

/// <summary>
/// PayPlug payment controller.
/// </summary>
public class PayPlugPaymentController(
    IPayPlugPaymentManager payPlugPaymentManager,
    IPaymentPluginManager paymentPluginManager,
    IOrderProcessingService orderProcessingService,
    IOrderTotalCalculationService orderTotalCalculationService,
    IGenericAttributeService genericAttributeService,
    IShoppingCartService shoppingCartService,
    IOrderService orderService,
    ICustomerService customerService,
    ILocalizationService localizationService,
    INotificationService notificationService,
    IWorkContext workContext,
    IStoreContext storeContext,
    IWebHelper webHelper,
    ILogger logger,
    PayPlugPaymentSettings payPlugPaymentSettings,
    ZENDATRALogger zendatraLogger) : BasePaymentController
{
    #region Fields

    private readonly IPayPlugPaymentManager _payPlugPaymentManager = payPlugPaymentManager;
    private readonly IPaymentPluginManager _paymentPluginManager = paymentPluginManager;
    private readonly IOrderProcessingService _orderProcessingService = orderProcessingService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService = orderTotalCalculationService;
    private readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
    private readonly IShoppingCartService _shoppingCartService = shoppingCartService;
    private readonly IOrderService _orderService = orderService;
    private readonly ICustomerService _customerService = customerService;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly INotificationService _notificationService = notificationService;
    private readonly IWorkContext _workContext = workContext;
    private readonly IStoreContext _storeContext = storeContext;
    private readonly IWebHelper _webHelper = webHelper;
    private readonly ILogger _logger = logger;
    private readonly PayPlugPaymentSettings _payPlugPaymentSettings = payPlugPaymentSettings;

    /// <summary>
    /// Read once when the controller is built, so every debug check during one request sees the
    /// same value even if the settings change meanwhile.
    /// </summary>
    private readonly bool _showDebugInfo = payPlugPaymentSettings.showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger = zendatraLogger;

    #endregion

    #region Methods

    /// <summary>
    /// Writes a debug message to the plugin log.
    /// </summary>
    /// <param name="message">Diagnostic message.</param>
    private async Task Log(string message)
    {
        // Nothing is written when debug output is off or no plugin logger was injected; callers
        // that also test _showDebugInfo only skip building the message text.
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Ensures that PayPlug is the active payment plugin.
    /// </summary>
    /// <returns>True when PayPlug is active.</returns>
    private async Task<bool> EnsurePayPlugActiveAsync()
    {
        // The cast yields null when the system name loads nothing or loads a different plugin
        // type, and either case reports the plugin as inactive.
        var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as PayPlugPaymentProcessor;

        return plugin != null && _paymentPluginManager.IsPluginActive(plugin);
    }

    /// <summary>
    /// Displays the nopCommerce error view.
    /// </summary>
    /// <param name="warning">Text displayed in the error message.</param>
    /// <param name="returnUrl">Destination of the optional return button.</param>
    /// <param name="returnText">Label of the optional return button.</param>
    private async Task<IActionResult> ConstructErrorViewAsync(string warning, string returnUrl = null, string returnText = null)
    {
        var model = new ErrorMessageModel { ReturnUrl = returnUrl, ReturnText = returnText };
        model.Warnings.Add(warning);
        // The single-warning form renders the "Error" view, while the list form below renders
        // "ErrorNoHeading"; both pass the return link and its label through unchanged, including
        // nulls.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error");

        return View(viewPath, model);
    }

    /// <summary>
    /// Displays the nopCommerce error view.
    /// </summary>
    /// <param name="warnings">Error messages.</param>
    /// <param name="returnUrl">Destination of the optional return button.</param>
    /// <param name="returnText">Label of the optional return button.</param>
    private async Task<IActionResult> ConstructErrorViewAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
    {
        var model = new ErrorMessageModel { ReturnUrl = returnUrl, ReturnText = returnText };
        // Warnings are copied in their given order; an empty list gives a model with no warnings.
        foreach (var message in warnings)
            model.Warnings.Add(message);
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("ErrorNoHeading");

        return View(viewPath, model);
    }

    /// <summary>
    /// Returns a redirect URL for an Ajax request.
    /// </summary>
    /// <param name="redirectUrl">Destination URL.</param>
    private IActionResult RedirectJson(string redirectUrl)
    {
        // Ajax callers receive the destination as a JSON property named redirectUrl instead of an
        // HTTP redirect, so the browser script decides how to navigate.
        return Json(new { redirectUrl });
    }

    /// <summary>
    /// Returns the protocol for plugin callback URLs.
    /// </summary>
    private string GetCallbackProtocol()
    {
        // The scheme of the incoming request is reused so that the callback URLs built below are
        // absolute and keep the same http or https.
        return _webHelper.GetCurrentRequestProtocol();
    }

    /// <summary>
    /// Creates the customer return URL.
    /// </summary>
    /// <param name="customerGuid">Customer GUID.</param>
    /// <param name="orderGuid">Order GUID.</param>
    private string CreateReturnUrl(Guid customerGuid, Guid orderGuid)
    {
        // Passing a protocol makes RouteUrl return an absolute URL, which PayPlug needs to send
        // the browser back; both GUIDs travel as route values and are read again by ReturnHandler.
        return Url.RouteUrl(PayPlugDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid }, GetCallbackProtocol());
    }

    /// <summary>
    /// Creates the customer cancellation URL.
    /// </summary>
    /// <param name="customerGuid">Customer GUID.</param>
    /// <param name="orderGuid">Order GUID.</param>
    private string CreateCancelUrl(Guid customerGuid, Guid orderGuid)
    {
        // Built the same way as the return URL, so CancelHandler receives the same pair of GUIDs.
        return Url.RouteUrl(PayPlugDefaults.CancelHandlerRoute, new { customerGuid, orderGuid }, GetCallbackProtocol());
    }

    /// <summary>
    /// Creates the internal order creation URL.
    /// </summary>
    /// <param name="orderId">nopCommerce order identifier.</param>
    private string CreateOrderCreationUrl(int orderId)
    {
        // No protocol is given, so this is a store-relative link to RedirectHandler; it is only
        // used as the retry or return button on this store's error pages.
        return Url.RouteUrl(PayPlugDefaults.RedirectHandlerRoute, new { orderId });
    }

    /// <summary>
    /// Determines whether the supplied value is a PayPlug payment identifier.
    /// </summary>
    /// <param name="value">Value to test.</param>
    private static bool IsPayPlugPaymentIdentifier(string value)
    {
        // Null, empty and whitespace values are rejected, and the prefix is matched
        // case-insensitively; this is how order transaction ids and webhook ids are told apart
        // from other values.
        return !string.IsNullOrWhiteSpace(value)
            && value.StartsWith(PayPlugDefaults.PaymentIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a customer GUID to an active nopCommerce customer.
    /// </summary>
    /// <param name="customerGuid">Customer GUID.</param>
    /// <returns>Resolved customer and whether it differs from the active customer.</returns>
    private async Task<(Customer customer, bool differentCustomer)> GetCustomerByGuidAsync(Guid customerGuid)
    {
        // The active customer wins when its GUID matches, which avoids a lookup on the usual
        // same-browser return.
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (customer != null && customer.CustomerGuid == customerGuid)
            return (customer, false);

        // When the GUID belongs to nobody, the active customer is returned (null only if there is
        // none) with differentCustomer false; callers treat a null customer as unknown.
        var foundCustomer = await _customerService.GetCustomerByGuidAsync(customerGuid);
        if (foundCustomer == null)
            return (customer, false);

        if (_showDebugInfo)
        {
            // The active customer may be null here, hence the null-conditional access.
            await Log("CustomerDiff active=" + customer?.Id + " resolved=" + foundCustomer.Id);
        }

        return (foundCustomer, true);
    }

    /// <summary>
    /// Returns the PayPlug payment identifier saved for the customer before order creation.
    /// </summary>
    /// <param name="customer">Customer related to the current request.</param>
    /// <param name="store">Current store.</param>
    /// <param name="orderGuid">Expected nopCommerce order GUID, or <i>null</i> to accept any.</param>
    private async Task<string> GetSavedPaymentIdAsync(Customer customer, Store store, Guid? orderGuid)
    {
        // The value was written by StartPayment as "orderGuid|paymentId" for the current store
        // only, so another store's attribute is never read here.
        var paymentId = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            PayPlugDefaults.PaymentIdAttribute,
            store.Id);
        if (string.IsNullOrWhiteSpace(paymentId))
            return null;

        // Exactly two parts are required; "<guid>|<id>" splits into parts[0] = guid and parts[1] =
        // id, while a value with no separator or with extra separators returns null.
        var parts = paymentId.Split('|');
        if (parts.Length != 2)
            return null;

        // With no expected GUID (StartPayment) any first part is accepted, even one that is not a
        // GUID; with an expected GUID the first part must parse and be equal, otherwise null.
        if (orderGuid.HasValue && (!Guid.TryParse(parts[0], out var expectedOrderGuid) || expectedOrderGuid != orderGuid.Value))
            return null;

        return parts[1];
    }

    /// <summary>
    /// Retrieves a PayPlug payment, retrying a few times while it is still open when requested.
    /// </summary>
    /// <param name="paymentId">PayPlug payment identifier.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="retryWhileOpen">Whether to retry while the payment is not yet completed.</param>
    private async Task<Domain.Api.PayPlugPayment> GetPaymentWithRetryAsync(string paymentId, int storeId, bool retryWhileOpen)
    {
        // The first fetch always happens; any exception it or a retry throws reaches the caller
        // unchanged.
        var payment = await _payPlugPaymentManager.GetPaymentAsync(paymentId, storeId);
        if (!retryWhileOpen)
            return payment;

        // At most three retries follow, each after a 1500 ms pause, so a payment that stays Open
        // costs four fetches and about 4.5 seconds before the last result is returned; the loop
        // stops as soon as the status leaves Open.
        for (var attempt = 0; attempt < 3 && PayPlugPaymentStatus.FromPayment(payment) == PayPlugPaymentStatus.Open; attempt++)
        {
            await Task.Delay(1500);
            payment = await _payPlugPaymentManager.GetPaymentAsync(paymentId, storeId);
        }

        return payment;
    }

    /// <summary>
    /// Creates the nopCommerce order for a paid PayPlug payment.
    /// </summary>
    /// <param name="customer">Customer paying for the order.</param>
    /// <param name="store">Current store.</param>
    /// <param name="orderGuid">nopCommerce order GUID.</param>
    /// <param name="payment">Existing PayPlug payment, when available.</param>
    private async Task<(Order order, IList<string> warnings)> CreateOrderFromPaymentAsync(Customer customer, Store store, Guid orderGuid, Domain.Api.PayPlugPayment payment)
    {
        // Warnings are collected in order: a localised summary first, then any errors from order
        // placement.
        var warnings = new List<string>();

        // Concurrent return pages and callbacks could otherwise create duplicate orders.
        using (var orderLock = await PayPlugOrderLock.LockAsync(orderGuid, 30000))
        {
            // Checked again inside the lock, so a second caller that waited here finds the order
            // the first one placed and gets it back with no warnings instead of placing it twice.
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            if (order != null)
                return (order, warnings);

            // The order is built from the customer's live cart, so an emptied cart after payment
            // cannot produce an order; this early return, like the total check below, skips the
            // failure log at the end.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.EmptyCartAfterPayment"));
                return (null, warnings);
            }

            // Only the order total is used; a null total means nopCommerce could not price the
            // cart.
            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (orderTotal == null)
            {
                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.OrderTotal"));
                return (null, warnings);
            }

            try
            {
                // Records PayPlug as the customer's chosen payment method in this store before the
                // order is placed.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                var request = new ProcessPaymentRequest
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,
                    OrderGuid = orderGuid
                };
                // Stored only when the request has a session, keyed by the plugin's session token
                // with the reserved order GUID as value.
                if (HttpContext?.Session != null)
                    await HttpContext.Session.SetAsync(PayPlugDefaults.SessionToken, orderGuid);

                // The request carries the reserved GUID, so the placed order gets the same GUID
                // the payment metadata names, which ReturnHandler and Webhook compare later.
                var result = await _orderProcessingService.PlaceOrderAsync(request);
                if (result.Success)
                {
                    // On success the pending process-payment request is cleared and the saved
                    // "orderGuid|paymentId" attribute is removed, so later returns find the
                    // payment through the order instead.
                    await _orderProcessingService.SetProcessPaymentRequestAsync(null);
                    await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPlugDefaults.PaymentIdAttribute, null, store.Id);
                    if (_showDebugInfo)
                    {
                        await Log($"OrderCreatedAfterPayment order={result.PlacedOrder.Id} custom={result.PlacedOrder.CustomOrderNumber} guid={orderGuid} total={result.PlacedOrder.OrderTotal}");
                    }
                    return (result.PlacedOrder, warnings);
                }

                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.OrderCreation"));
                foreach (var error in result.Errors)
                    warnings.Add(error);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one and is inserted
                // into the localised technical-error text.
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Technical"),
                    ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
        }

        // Reached only after a failed placement or an exception; the text is built after the lock
        // is released and goes to both the nopCommerce log and the plugin log.
        var logText = new StringBuilder();
        // The payment may be null, so every part of it is read with null-conditional access.
        logText.AppendLine($"PlaceOrder failed payment={payment?.Id} amount={PayPlugMoney.Format(payment?.Amount, payment?.Currency)} status={PayPlugPaymentStatus.FromPayment(payment)} customer={customer.Id} guid={orderGuid}");
        foreach (var item in warnings)
            logText.AppendLine("" + item);
        await _logger.ErrorAsync(logText.ToString());
        await Log(logText.ToString());
        return (null, warnings);

    }

    /// <summary>
    /// Creates the hosted PayPlug payment page and opens it directly.
    /// </summary>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        // Unlike ForgetCard and Webhook, an inactive plugin is reported here by throwing.
        if (!await EnsurePayPlugActiveAsync())
            throw new NopException("PayPlug is not active.");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // Only an existing, undeleted order of the current customer may be paid; anything else
        // answers with a challenge.
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();

        if (_showDebugInfo)
        {
            await Log($"Payment start order={order.Id} status={order.PaymentStatus} auth={order.AuthorizationTransactionId}");
        }

        // Only Pending orders can be paid again; the error offers a link back to this same
        // handler, which will refuse again until the status is Pending.
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            var warning = string.Format(
                await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.CannotPay"),
                order.CustomOrderNumber,
                order.PaymentStatus);
            var returnUrl = CreateOrderCreationUrl(order.Id);
            var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore");
            return await ConstructErrorViewAsync(warning, returnUrl, returnText);
        }

        try
        {
            // Retrieving the existing payment avoids creating a parallel payment when PayPlug
            // still exposes a usable hosted page.
            if (IsPayPlugPaymentIdentifier(order.AuthorizationTransactionId))
            {
                Domain.Api.PayPlugPayment existingPayment = null;
                try
                {
                    // A not-found answer counts as no payment; any other PayPlug error goes to the
                    // outer catch and ends the attempt.
                    existingPayment = await _payPlugPaymentManager.GetPaymentAsync(order.AuthorizationTransactionId, order.StoreId);
                }
                catch (PayPlugException ex) when (ex.IsNotFound)
                {
                    existingPayment = null;
                }

                if (existingPayment != null)
                {
                    var existingStatus = PayPlugPaymentStatus.FromPayment(existingPayment);
                    // An open payment that still has a hosted page is reused as it is, so the
                    // customer does not end up with two parallel payments.
                    if (existingStatus == PayPlugPaymentStatus.Open && !string.IsNullOrWhiteSpace(existingPayment.PaymentUrl))
                        return Redirect(existingPayment.PaymentUrl);

                    // A payment that has already started is applied to the order and the customer
                    // goes to the completed page; payments in any other state fall through and a
                    // new one is created.
                    if (PayPlugPaymentStatus.IsStarted(existingStatus))
                    {
                        await _payPlugPaymentManager.CheckPaymentAsync(existingPayment, order);
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                    }
                }
            }

            var selection = _payPlugPaymentManager.GetSelectionFromOrder(order);
            // The return and cancel URLs carry the customer's GUID and the existing order's GUID,
            // which both callback handlers later check against the order.
            var payment = await _payPlugPaymentManager.CreatePaymentForOrderAsync(
                order,
                customer,
                store,
                CreateReturnUrl(customer.CustomerGuid, order.OrderGuid),
                CreateCancelUrl(customer.CustomerGuid, order.OrderGuid),
                selection);

            var status = PayPlugPaymentStatus.FromPayment(payment);
            // Reloaded after the payment call, so the new transaction id and status are written
            // onto the latest stored copy of the order.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            order.AuthorizationTransactionId = payment.Id;
            order.AuthorizationTransactionResult = status;
            await _orderService.UpdateOrderAsync(order);
            // When PayPlug gives no amount, the authorised amount is shown in the note instead.
            await _payPlugPaymentManager.SaveOrderNoteAsync(order, $"PayPlug payment {payment.Id} opened, amount {PayPlugMoney.Format(payment.Amount ?? payment.Authorization?.AuthorizedAmount, payment.Currency)}, status {status}.");

            // No hosted page means PayPlug settled the payment at once; it is applied to the
            // order, then a started status leads to the completed page and anything else shows
            // PayPlug's failure message.
            if (string.IsNullOrWhiteSpace(payment.PaymentUrl))
            {
                await _payPlugPaymentManager.CheckPaymentAsync(payment, order);
                if (PayPlugPaymentStatus.IsStarted(status))
                    return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

                var warning = await _payPlugPaymentManager.GetFailureMessageAsync(payment);
                var returnUrl = CreateOrderCreationUrl(order.Id);
                var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore");
                return await ConstructErrorViewAsync(warning, returnUrl, returnText);
            }

            if (_showDebugInfo)
            {
                await Log($"Payment created order={order.Id} pay={payment.Id} url={payment.PaymentUrl}");
            }

            return Redirect(payment.PaymentUrl);
        }
        catch (PayPlugException ex)
        {
            // The order was loaded before the try, so it is never null here; API errors are also
            // written as an order note, while other errors below are only logged.
            await _logger.ErrorAsync($"Error while PayPlug payment for order {order.Id}: {ex.Message}", ex);
            await _payPlugPaymentManager.SaveOrderNoteAsync(order, "PayPlug error: " + ex.Message);
            var warning = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Api"), ex.Message);
            var returnUrl = CreateOrderCreationUrl(order.Id);
            var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore");
            return await ConstructErrorViewAsync(warning, returnUrl, returnText);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Error while PayPlug payment for order {order.Id}: {ex.Message}", ex);
            var warning = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Technical"), ex.Message);
            var returnUrl = CreateOrderCreationUrl(order.Id);
            var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore");
            return await ConstructErrorViewAsync(warning, returnUrl, returnText);
        }
    }

    /// <summary>
    /// Starts or completes the selected payment-widget mode from the checkout page.
    /// </summary>
    /// <param name="method">Displayed payment-method identifier.</param>
    /// <param name="integrated">Whether the integrated card form is chosen.</param>
    /// <param name="saveCard">Whether PayPlug may store the card.</param>
    public async Task<IActionResult> StartPayment(string method, bool integrated, bool saveCard)
    {
        if (!await EnsurePayPlugActiveAsync())
            throw new NopException("PayPlug is not active.");

        // Ajax is detected from the POST method only: GET answers with redirects or views, POST
        // answers with JSON.
        var isAjax = HttpMethods.IsPost(Request.Method);
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _payPlugPaymentManager.LoadSettingsAsync(store.Id);
        var createOrderMode = settings.CreateOrderMode;

        var backToCheckout = Url.RouteUrl("Checkout");
        var backToCheckoutText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.BackToCheckout");

        // Cart payment belongs only to the after-payment order mode; in other modes the customer
        // is sent back to the payment-info step, where the order is created first.
        if (createOrderMode != CreateOrderMode.AfterPayment)
        {
            if (!isAjax)
                return RedirectToRoute("CheckoutPaymentInfo");
            else
                return RedirectJson(Url.RouteUrl("CheckoutPaymentInfo"));
        }

        // An empty cart also goes back to the payment-info step instead of showing an error.
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            if (!isAjax)
                return RedirectToRoute("CheckoutPaymentInfo");
            else
                return RedirectJson(Url.RouteUrl("CheckoutPaymentInfo"));
        }

        // A billing address is required before any payment is created.
        if (await _customerService.GetCustomerBillingAddressAsync(customer) == null)
        {
            var warning = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.MissingBillingAddress");
            if (isAjax)
            {
                return ErrorJson(warning);
            }
            else
            {
                return await ConstructErrorViewAsync(warning, backToCheckout, backToCheckoutText);
            }
        }

        var selection = new PayPlugMethodSelection
        {
            Method = method,
            Integrated = integrated,
            SaveCard = saveCard
        };

        // Method, integrated form and card saving are honoured only for Ajax requests in the
        // direct-checkout flow; every other combination replaces them with an empty selection.
        if (settings.PaymentFlow == PaymentFlow.DirectCheckout & isAjax)
        {
            if (!selection.HasMethod)
            {
                var error = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.MissingMode");
                return ErrorJson(error);
            }

            // Unknown methods and methods disabled in the settings get the same missing-mode error
            // as an absent method.
            if (!PayPlugMethodId.IsKnown(selection.Method) || !_payPlugPaymentManager.IsMethodEnabled(settings, selection.Method))
            {
                var error = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.MissingMode");
                return ErrorJson(error);
            }

            // The integrated form is turned off for non-card methods and when the settings disable
            // it, instead of being refused.
            if (selection.Integrated && !PayPlugMethodId.IsCard(selection.Method))
                selection.Integrated = false;

            if (selection.Integrated && !settings.UseIntegratedPayment)
                selection.Integrated = false;
        }
        else
        {
            selection = new PayPlugMethodSelection();
        }

        try
        {
            // Any payment saved from an earlier attempt is aborted first, whatever order GUID it
            // was saved under.
            var existingPaymentId = await GetSavedPaymentIdAsync(customer, store, null);
            if (existingPaymentId != null)
                await _payPlugPaymentManager.AbortAbandonedPaymentAsync(existingPaymentId, store.Id);

            // A fresh order GUID is reserved on each call; it becomes the GUID of the order placed
            // after payment, and it is also embedded in the callback URLs.
            var orderGuid = Guid.NewGuid();
            var returnUrl = CreateReturnUrl(customer.CustomerGuid, orderGuid);
            var payment = await _payPlugPaymentManager.CreatePaymentForCartAsync(
                cart,
                customer,
                store,
                orderGuid,
                returnUrl,
                CreateCancelUrl(customer.CustomerGuid, orderGuid),
                selection);

            var status = PayPlugPaymentStatus.FromPayment(payment);
            // Saved as "orderGuid|paymentId", the format GetSavedPaymentIdAsync splits on '|'.
            await _genericAttributeService.SaveAttributeAsync(customer, PayPlugDefaults.PaymentIdAttribute, $"{orderGuid}|{payment.Id}", store.Id);
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);
            if (_showDebugInfo)
            {
                await Log($"StartPayment customer={customer.Id} guid={orderGuid} method={selection.Method} integrated={selection.Integrated} save={selection.SaveCard} pay={payment.Id} status={status} url={payment.PaymentUrl}");
            }

            // For the integrated form the browser gets the payment id, the return URL and the
            // card-saving flag as JSON, with no redirect.
            if (selection.Integrated && isAjax)
            {
                return Json(new { paymentId = payment.Id, returnUrl, saveCard = selection.SaveCard });
            }

            // Without a hosted page PayPlug has already settled the payment: a failure shows its
            // message, and a started payment goes straight to the return URL so ReturnHandler
            // places the order.
            if (string.IsNullOrWhiteSpace(payment.PaymentUrl))
            {
                if (!PayPlugPaymentStatus.IsStarted(status))
                {
                    if (PayPlugMethodId.IsSavedCard(selection.Method))
                    {
                        // For a saved-card payment, a failure code that counts as a card problem
                        // also removes the stored card.
                        if (PayPlugFailureCode.IsCardProblem(payment.Failure?.Code))
                            await _payPlugPaymentManager.ForgetSavedCardAsync(customer, store, settings, false);
                    }

                    var warning = await _payPlugPaymentManager.GetFailureMessageAsync(payment);
                    if (isAjax)
                    {
                        return ErrorJson(warning);
                    }
                    else
                    {
                        return await ConstructErrorViewAsync(warning, backToCheckout, backToCheckoutText);
                    }
                }
                else
                {
                    if (!isAjax)
                    {
                        return Redirect(returnUrl);
                    }
                    else
                    {
                        return RedirectJson(returnUrl);
                    }
                }
            }
            else
            {
                if (!isAjax)
                {
                    return Redirect(payment.PaymentUrl);
                }
                else
                {
                    return RedirectJson(payment.PaymentUrl);
                }
            }
        }
        catch (PayPlugException ex)
        {
            // Logged errors name the customer because no order exists yet at this stage.
            await _logger.ErrorAsync($"Error while starting PayPlug payment for customer {customer.Id}: {ex.Message}", ex);
            var warning = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Api"), ex.Message);
            if (isAjax)
            {
                return ErrorJson(warning);
            }
            else
            {
                return await ConstructErrorViewAsync(warning, backToCheckout, backToCheckoutText);
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Error while starting PayPlug payment for customer {customer.Id}: {ex.Message}", ex);
            var warning = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Technical"), ex.Message);
            if (isAjax)
            {
                return ErrorJson(warning);
            }
            else
            {
                return await ConstructErrorViewAsync(warning, backToCheckout, backToCheckoutText);
            }
        }
    }

    /// <summary>
    /// Deletes the customer's saved card.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ForgetCard()
    {
        // Answers with ok=false instead of throwing, because this endpoint is only ever answered
        // with JSON.
        if (!await EnsurePayPlugActiveAsync())
            return Json(new { ok = false });

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _payPlugPaymentManager.LoadSettingsAsync(store.Id);
        await _payPlugPaymentManager.ForgetSavedCardAsync(customer, store, settings, true);
        if (_showDebugInfo)
        {
            await Log($"ForgetSavedCard customer={customer.Id}");
        }

        return Json(new { ok = true });
    }

    /// <summary>
    /// Writes an optional browser-side diagnostic message to the plugin log.
    /// </summary>
    public async Task<IActionResult> ClientLog(string message)
    {
        // Browser messages are accepted only while debug output is on; blank messages are ignored.
        if (!_showDebugInfo || string.IsNullOrWhiteSpace(message))
            return Json(new { logged = false });

        // Line breaks become spaces so each message stays on one log line; then it is cut to
        // ClientLogMaxLength characters, so a message 10 characters over the limit loses its last
        // 10.
        message = message.Trim().Replace('\r', ' ').Replace('\n', ' ');
        if (message.Length > PayPlugDefaults.ClientLogMaxLength)
            message = message[..PayPlugDefaults.ClientLogMaxLength];

        var customer = await _workContext.GetCurrentCustomerAsync();
        await Log($"ClientPayment customer={customer?.Id} {message}");
        return Json(new { logged = true });
    }

    /// <summary>
    /// Handles the PayPlug return URL.
    /// </summary>
    /// <param name="customerGuid">Customer GUID.</param>
    /// <param name="orderGuid">Order GUID.</param>
    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await EnsurePayPlugActiveAsync())
            throw new NopException("PayPlug is not active.");

        var store = await _storeContext.GetCurrentStoreAsync();
        // The customer comes from the GUID in the URL, which can differ from the browser's active
        // customer when the return opens in another session.
        var (customer, differentCustomer) = await GetCustomerByGuidAsync(customerGuid);
        if (customer == null)
        {
            var warning = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.UnknownCustomer");
            return await ConstructErrorViewAsync(string.Format(warning, customerGuid));
        }

        if (_showDebugInfo)
        {
            await Log($"Return customer={customerGuid} guid={orderGuid} diff={differentCustomer}");
        }

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // An order found by GUID must belong to the resolved customer, otherwise the request is
        // challenged.
        if (order != null && order.CustomerId != customer.Id)
            return Challenge();

        // The order's transaction id is preferred; the saved attribute is used only when it was
        // saved for this exact order GUID.
        string paymentId = null;
        if (order != null && IsPayPlugPaymentIdentifier(order.AuthorizationTransactionId))
            paymentId = order.AuthorizationTransactionId;

        if (paymentId == null)
            paymentId = await GetSavedPaymentIdAsync(customer, store, orderGuid);

        // Without a payment id an existing order goes to the completed page, while a missing order
        // ends on an error with a link to the home page.
        if (paymentId == null)
        {
            if (order != null)
            {
                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
            }
            else
            {
                var warning = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.AsyncNoPayment");
                var returnUrl = Url.RouteUrl("HomePage");
                var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore");
                return await ConstructErrorViewAsync(warning, returnUrl, returnText);
            }
        }

        Domain.Api.PayPlugPayment payment;
        try
        {
            // The order's store is preferred over the current one, and retries happen only when no
            // order exists, because then the order can only be created from a payment that has
            // left Open.
            payment = await GetPaymentWithRetryAsync(paymentId, order?.StoreId ?? store.Id, order == null);
        }
        catch (PayPlugException ex)
        {
            await _logger.ErrorAsync($"Error while PayPlug payment {paymentId}: {ex.Message}", ex);
            var warning = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.PaymentRetrieval"), ex.Message);
            var returnUrl = order != null ? CreateOrderCreationUrl(order.Id) : Url.RouteUrl("HomePage");
            var returnText = await _localizationService.GetResourceAsync(order != null ? "ZENDATRA.Plugin.Payments.PayPlug.Retry" : "ZENDATRA.Plugin.Payments.PayPlug.ReturnToStore");
            return await ConstructErrorViewAsync(warning, returnUrl, returnText);
        }

        var paymentOrderGuid = _payPlugPaymentManager.GetOrderGuid(payment);
        // The payment's metadata must name the same order GUID as the URL, so a URL with another
        // GUID cannot act on this payment.
        if (paymentOrderGuid != orderGuid)
        {
            await _logger.ErrorAsync($"PayPlug return guid mismatch payment={paymentId} query={paymentOrderGuid} expected={orderGuid}");
            var warning = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.AsyncNoPayment");
            return await ConstructErrorViewAsync(warning);
        }

        var status = PayPlugPaymentStatus.FromPayment(payment);
        if (_showDebugInfo)
        {
            await Log($"PaymentReturn payment={payment.Id} status={status} order={order?.Id}");
        }

        if (order != null)
        {
            try
            {
                // Any failure while applying the payment shows an error with a retry link to
                // RedirectHandler.
                await _payPlugPaymentManager.CheckPaymentAsync(payment, order);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Error while validating PayPlug payment {payment.Id} order {order.Id}: {ex.Message}", ex);
                var checkWarning = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Technical"), ex.Message);
                var retryUrl = CreateOrderCreationUrl(order.Id);
                var retryText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Retry");
                return await ConstructErrorViewAsync(checkWarning, retryUrl, retryText);
            }

            if (PayPlugPaymentStatus.IsStarted(status))
            {
                // When the return arrived for a customer other than the active one, a message with
                // the order number is shown instead of the completed page.
                if (differentCustomer)
                {
                    var resourceName = "ZENDATRA.Plugin.Payments.PayPlug.ReturnCustomerMessage";
                    var customerMessage = await _localizationService.GetResourceAsync(resourceName);
                    var messageFormat = string.Format(customerMessage, order.CustomOrderNumber);
                    return await ConstructErrorViewAsync(messageFormat);
                }
                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
            }

            // Reloaded after CheckPaymentAsync so the retry decision sees the payment status it
            // stored; a retry link is offered only while the order is still Pending and only to
            // the same customer.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            var canRetry = order.PaymentStatus == PaymentStatus.Pending;
            var warning = await _payPlugPaymentManager.GetFailureMessageAsync(payment);
            var returnUrl = canRetry && !differentCustomer ? CreateOrderCreationUrl(order.Id) : null;
            var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Retry");
            return await ConstructErrorViewAsync(warning, returnUrl, returnText);
        }

        // From here on no order exists yet, which is the after-payment path started by
        // StartPayment.
        var backToCheckout = Url.RouteUrl("Checkout");
        var backToCheckoutText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.BackToCheckout");
        if (!PayPlugPaymentStatus.IsStarted(status))
        {
            var warning = await _payPlugPaymentManager.GetFailureMessageAsync(payment);
            return await ConstructErrorViewAsync(warning, differentCustomer ? null : backToCheckout, backToCheckoutText);
        }

        // A started payment places the order; if placement fails, its warnings appear together in
        // the list view.
        var (createdOrder, warnings) = await CreateOrderFromPaymentAsync(customer, store, orderGuid, payment);
        if (createdOrder == null)
        {
            return await ConstructErrorViewAsync(warnings, differentCustomer ? null : backToCheckout, backToCheckoutText);
        }

        try
        {
            // The order already exists at this point, so a failure to apply the payment is only
            // logged and the customer still reaches the completed page.
            await _payPlugPaymentManager.CheckPaymentAsync(payment, createdOrder);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Error while validating PayPlug payment {payment.Id} after order {createdOrder.Id}: {ex.Message}", ex);
        }

        if (differentCustomer)
        {
            var resourceName = "ZENDATRA.Plugin.Payments.PayPlug.ReturnCustomerMessage";
            var customerMessage = await _localizationService.GetResourceAsync(resourceName);
            var messageFormat = string.Format(customerMessage, createdOrder.CustomOrderNumber);
            return await ConstructErrorViewAsync(messageFormat);
        }

        return RedirectToRoute("CheckoutCompleted", new { orderId = createdOrder.Id });
    }

    /// <summary>
    /// Handles the PayPlug cancellation URL.
    /// </summary>
    /// <param name="customerGuid">Customer GUID.</param>
    /// <param name="orderGuid">Order GUID.</param>
    public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await EnsurePayPlugActiveAsync())
            throw new NopException("PayPlug is not active.");

        var store = await _storeContext.GetCurrentStoreAsync();
        // An unknown customer is sent to the home page without any message.
        var (customer, differentCustomer) = await GetCustomerByGuidAsync(customerGuid);
        if (customer == null)
            return RedirectToRoute("HomePage");

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (order != null && order.CustomerId != customer.Id)
            return Challenge();

        if (_showDebugInfo)
        {
            await Log($"Cancel customer={customerGuid} guid={orderGuid} order={order?.Id}");
        }

        string paymentId = null;
        if (order != null && IsPayPlugPaymentIdentifier(order.AuthorizationTransactionId))
            paymentId = order.AuthorizationTransactionId;
        // Falls back to the payment saved for this order GUID only when the order has no PayPlug
        // transaction id.
        paymentId ??= await GetSavedPaymentIdAsync(customer, store, orderGuid);

        Domain.Api.PayPlugPayment payment = null;
        if (paymentId != null)
        {
            // Any error while fetching or applying the payment is logged as a warning; if the
            // fetch failed, payment stays null and the cancellation continues.
            try
            {
                payment = await _payPlugPaymentManager.GetPaymentAsync(paymentId, order?.StoreId ?? store.Id);
                if (order != null)
                    await _payPlugPaymentManager.CheckPaymentAsync(payment, order);
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync($"Error while PayPlug cancellation payment {paymentId}: {ex.Message}", ex);
            }
        }

        // A payment that has in fact started is handed over to ReturnHandler with the same GUIDs
        // rather than treated as cancelled.
        if (payment != null && PayPlugPaymentStatus.IsStarted(PayPlugPaymentStatus.FromPayment(payment)))
            return RedirectToRoute(PayPlugDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

        // An open payment is aborted so its hosted page can no longer be paid.
        if (payment != null && PayPlugPaymentStatus.FromPayment(payment) == PayPlugPaymentStatus.Open)
            await _payPlugPaymentManager.AbortAbandonedPaymentAsync(paymentId, order?.StoreId ?? store.Id);

        // An existing order keeps its state and gets a note plus a retry link, which is left out
        // when the request came from a different customer.
        if (order != null)
        {
            await _payPlugPaymentManager.SaveOrderNoteAsync(order, $"PayPlug payment {paymentId} cancelled or closed, status {PayPlugPaymentStatus.FromPayment(payment)}.");
            var warning = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Cancelled");
            var returnUrl = differentCustomer ? null : CreateOrderCreationUrl(order.Id);
            var returnText = await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Retry");
            return await ConstructErrorViewAsync(warning, returnUrl, returnText);
        }

        // Without an order, the saved payment id is cleared so a later StartPayment does not find
        // it, and the customer lands on the home page with a warning notification.
        await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPlugDefaults.PaymentIdAttribute, null, store.Id);
        _notificationService.WarningNotification(await _localizationService.GetResourceAsync("ZENDATRA.Plugin.Payments.PayPlug.Error.Cancelled"));
        return RedirectToRoute("HomePage");
    }

    /// <summary>
    /// Reads and deserialises an optional webhook notification body.
    /// </summary>
    private async Task<PayPlugNotificationBody> ReadNotificationAsync()
    {
        string content = null;
        try
        {
            // Form posts are mapped field by field; a "live" value that is not a boolean leaves
            // IsLive null.
            if (Request.HasFormContentType)
            {
                var form = Request.Form;
                return new PayPlugNotificationBody
                {
                    Id = form["id"].ToString(),
                    Object = form["object"].ToString(),
                    PaymentId = form["payment_id"].ToString(),
                    IsLive = bool.TryParse(form["live"].ToString(), out var live) ? live : null
                };
            }

            // Otherwise the raw body is read as UTF-8 JSON, and an empty or whitespace body counts
            // as no notification.
            using var reader = new StreamReader(Request.Body, Encoding.UTF8);
            content = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(content))
                return null;

            return JsonConvert.DeserializeObject<PayPlugNotificationBody>(content);
        }
        catch (Exception ex)
        {
            // Any read or parse failure returns null; the raw body appears in the log only when
            // the JSON path had already read it.
            if (_showDebugInfo)
            {
                await Log("Webhook invalid " + ex.Message + Environment.NewLine + content);
            }
            return null;
        }
    }

    /// <summary>
    /// Handles PayPlug server-to-server callbacks.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Webhook()
    {
        // Every path of this handler answers 200, including ignored notifications and errors,
        // which are only logged.
        var notification = await ReadNotificationAsync();
        if (_showDebugInfo)
        {
            await Log($"Webhook object={notification?.Id} type={notification?.Object} live={notification?.IsLive} payment={notification?.PaymentId} ip={_webHelper.GetCurrentIpAddress()}");
        }

        if (notification == null)
            return Ok();

        string paymentId = null;
        // A payment notification carries the payment id in its own id, while a refund notification
        // carries it in payment_id; other objects leave no id.
        if (string.Equals(notification.Object, "payment", StringComparison.OrdinalIgnoreCase) || IsPayPlugPaymentIdentifier(notification.Id))
            paymentId = notification.Id;
        else if (string.Equals(notification.Object, "refund", StringComparison.OrdinalIgnoreCase))
            paymentId = notification.PaymentId;

        if (!IsPayPlugPaymentIdentifier(paymentId))
            return Ok();

        // Checked only after the body is parsed, and an inactive plugin also answers 200.
        if (!await EnsurePayPlugActiveAsync())
            return Ok();

        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // The payment is read with the current store first, then again with the store id from
            // its metadata when that is a positive number naming a different store.
            var payment = await _payPlugPaymentManager.GetPaymentAsync(paymentId, store.Id, notification.IsLive);
            if (int.TryParse(payment.GetMetadata(PayPlugDefaults.MetadataStoreId), out var originalStoreId) && originalStoreId > 0 && originalStoreId != store.Id)
                payment = await _payPlugPaymentManager.GetPaymentAsync(paymentId, originalStoreId, notification.IsLive);

            var paymentOrderGuid = _payPlugPaymentManager.GetOrderGuid(payment);
            // Payments without an order GUID in their metadata are skipped.
            if (paymentOrderGuid == null)
            {
                if (_showDebugInfo)
                {
                    await Log($"Webhook skip payment={paymentId} without guid");
                }
                return Ok();
            }

            var status = PayPlugPaymentStatus.FromPayment(payment);
            // A missing mode becomes an empty string, which never matches AfterPayment.
            var mode = payment.GetMetadata(PayPlugDefaults.MetadataMode) ?? string.Empty;
            var order = await _orderService.GetOrderByGuidAsync(paymentOrderGuid.Value);

            if (order == null)
            {
                // In after-payment mode a missing order is created here, but only for a started
                // payment whose metadata names a known customer.
                if (mode.Equals(CreateOrderMode.AfterPayment.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!PayPlugPaymentStatus.IsStarted(status))
                        return Ok();

                    if (!Guid.TryParse(payment.GetMetadata(PayPlugDefaults.MetadataCustomerGuid), out var customerGuid))
                        return Ok();

                    var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
                    if (customer == null)
                        return Ok();

                    // The paying customer becomes the current customer, so the services called
                    // while placing the order act for that customer and not for the anonymous
                    // callback caller.
                    await _workContext.SetCurrentCustomerAsync(customer);
                    (order, _) = await CreateOrderFromPaymentAsync(customer, store, paymentOrderGuid.Value, payment);
                }
                else
                {
                    // In other modes the order is looked up through the manager by the GUID's
                    // string form.
                    order = await _payPlugPaymentManager.GetNopCommerceOrderAsync(paymentOrderGuid.Value.ToString());
                }
            }

            if (order == null)
            {
                if (_showDebugInfo)
                {
                    await Log($"Webhook order not found payment={paymentId} guid={paymentOrderGuid} status={status}.");
                }
                return Ok();
            }

            await _payPlugPaymentManager.CheckPaymentAsync(payment, order);
        }
        catch (NoFoundOrderException ex)
        {
            // A not-found order goes only to the plugin log, which writes nothing while debug
            // output is off.
            await Log($"Webhook {ex.Message}");
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"PayPlug callback error for payment {paymentId}: {ex.Message}", ex);
            await Log($"Webhook exception {ex.Message}");
        }

        return Ok();
    }

    #endregion
}
