// Stand-in of the nopCommerce host program: the checkout (payment method, payment info, confirm, completed).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace NopHost.Controllers;

public class CheckoutController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
    IOrderTotalCalculationService orderTotalCalculationService, IGenericAttributeService genericAttributeService,
    IPaymentPluginManager paymentPluginManager, IOrderProcessingService orderProcessingService, IOrderService orderService,
    WidgetSettings widgetSettings) : HostController
{
    private async Task<IList<ShoppingCartItem>> GetCartAsync()
        => await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart,
            (await storeContext.GetCurrentStoreAsync()).Id);

    /// <summary>Saves the payment method as the customer's selected one, as the platform does when the method is chosen.</summary>
    private async Task SelectPaymentMethodAsync()
        => await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.SelectedPaymentMethodAttribute, Descriptor.SystemName, (await storeContext.GetCurrentStoreAsync()).Id);

    public async Task<IActionResult> Index()
    {
        var plugin = await LoadPluginAsync();
        var cart = await GetCartAsync();
        var active = plugin != null && paymentPluginManager.IsPluginActive(plugin);
        return View(new CheckoutModel(Descriptor, active,
            active && await plugin.HidePaymentMethodAsync(cart),
            active ? await plugin.GetPaymentMethodDescriptionAsync() : null,
            active ? await plugin.GetAdditionalHandlingFeeAsync(cart) : 0,
            cart.Any() ? (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal : 0));
    }

    public async Task<IActionResult> PaymentInfo()
    {
        var plugin = await LoadPluginAsync();
        if (plugin == null || !paymentPluginManager.IsPluginActive(plugin))
            return View("Warnings", new WarningsModel(["The payment method is not active."], Url.RouteUrl("Checkout")));

        await SelectPaymentMethodAsync();
        var widgets = new List<(string, Type)>();
        if (plugin is IWidgetPlugin widget && widgetSettings.ActiveWidgetSystemNames.Contains(Descriptor.SystemName, StringComparer.OrdinalIgnoreCase))
            foreach (var zone in await widget.GetWidgetZonesAsync())
                widgets.Add((zone, widget.GetWidgetViewComponent(zone)));
        return View(new PaymentInfoPageModel(plugin.GetPublicViewComponent(), widgets));
    }

    [HttpPost("/checkout/confirm")]
    public async Task<IActionResult> Confirm()
    {
        var plugin = await LoadPluginAsync();
        var form = await Request.ReadFormAsync();
        var back = Url.RouteUrl("CheckoutPaymentInfo");
        var warnings = await plugin.ValidatePaymentFormAsync(form);
        if (warnings.Any())
            return View("Warnings", new WarningsModel(warnings, back));

        var request = await plugin.GetPaymentInfoAsync(form);
        request.StoreId = (await storeContext.GetCurrentStoreAsync()).Id;
        request.CustomerId = (await workContext.GetCurrentCustomerAsync()).Id;
        request.PaymentMethodSystemName = Descriptor.SystemName;
        request.OrderGuid = Guid.NewGuid();
        await SelectPaymentMethodAsync();

        var result = await orderProcessingService.PlaceOrderAsync(request);
        if (!result.Success)
            return View("Warnings", new WarningsModel(result.Errors, back));

        // The plugin is called directly even for an order that is already paid, whereas
        // nopCommerce's payment service skips post-processing when the order's payment status is
        // Paid.
        await plugin.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        if (Response.StatusCode is >= 300 and < 400)
            return new EmptyResult();
        return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
    }

    public async Task<IActionResult> Completed(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return NotFound();
        return View(await PrepareOrderModelAsync(order));
    }
}
