// Stand-in of the nopCommerce host program: the admin pages (orders and their payment operations, system warnings,
// the plugin's install state, the store scope of the configuration).
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Controllers;

[Route("admin")]
public class AdminController(IOrderService orderService, IOrderProcessingService orderProcessingService, IPaymentPluginManager paymentPluginManager,
    INotificationService notificationService, IEventPublisher eventPublisher, IStoreContext storeContext, WidgetSettings widgetSettings) : HostController
{
    private IActionResult BackToOrder(int id, string done, IList<string> errors)
    {
        if (errors.Any())
            foreach (var error in errors)
                notificationService.ErrorNotification(error);
        else
            notificationService.SuccessNotification(done);
        return RedirectToAction(nameof(Order), new { id });
    }

    [HttpGet("orders")]
    public async Task<IActionResult> Orders() => View(await orderService.GetAllOrdersAsync());

    [HttpGet("order/{id:int}")]
    public async Task<IActionResult> Order(int id)
        => await orderService.GetOrderByIdAsync(id) is { } order ? View(await PrepareOrderModelAsync(order)) : NotFound();

    [HttpPost("order/{id:int}/capture")]
    public async Task<IActionResult> Capture(int id)
        => BackToOrder(id, "Captured.", await orderProcessingService.CaptureAsync(await orderService.GetOrderByIdAsync(id)));

    [HttpPost("order/{id:int}/refund")]
    public async Task<IActionResult> Refund(int id)
        => BackToOrder(id, "Refunded.", await orderProcessingService.RefundAsync(await orderService.GetOrderByIdAsync(id)));

    [HttpPost("order/{id:int}/partialrefund")]
    public async Task<IActionResult> PartialRefund(int id, string amount)
    {
        if (!decimal.TryParse(amount?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amountToRefund))
            return BackToOrder(id, null, ["Enter the amount to refund."]);
        return BackToOrder(id, "Partially refunded.",
            await orderProcessingService.PartiallyRefundAsync(await orderService.GetOrderByIdAsync(id), amountToRefund));
    }

    [HttpPost("order/{id:int}/void")]
    public async Task<IActionResult> Void(int id)
        => BackToOrder(id, "Voided.", await orderProcessingService.VoidAsync(await orderService.GetOrderByIdAsync(id)));

    /// <summary>Charges the next cycle of a recurring order through the plugin and shows its result.</summary>
    [HttpPost("order/{id:int}/recurring")]
    public async Task<IActionResult> NextRecurringCycle(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        // nopCommerce reaches the plugin through the order processing service's next recurring
        // payment step, which places a new order. Here the plugin is called directly with a fresh
        // order GUID, no order is created, and the result only becomes a notification.
        var result = await (await LoadPluginAsync()).ProcessRecurringPaymentAsync(new ProcessPaymentRequest
        {
            StoreId = order.StoreId, CustomerId = order.CustomerId, OrderGuid = Guid.NewGuid(), OrderTotal = order.OrderTotal,
            InitialOrder = order, PaymentMethodSystemName = order.PaymentMethodSystemName
        });
        return BackToOrder(id, $"Next recurring cycle: status {result.NewPaymentStatus}, authorization transaction {result.AuthorizationTransactionId} "
            + $"({result.AuthorizationTransactionResult}), capture transaction {result.CaptureTransactionId} ({result.CaptureTransactionResult}), "
            + $"subscription transaction {result.SubscriptionTransactionId}, recurring payment failed {result.RecurringPaymentFailed}.", result.Errors);
    }

    [HttpPost("order/{id:int}/cancelrecurring")]
    public async Task<IActionResult> CancelRecurring(int id)
    {
        // The plugin is called directly, so unlike with nopCommerce's order processing service, no
        // recurring payment record is marked inactive.
        var result = await (await LoadPluginAsync()).CancelRecurringPaymentAsync(
            new CancelRecurringPaymentRequest { Order = await orderService.GetOrderByIdAsync(id) });
        return BackToOrder(id, "Recurring payment cancelled.", result.Errors);
    }

    [HttpGet("systemwarnings")]
    public async Task<IActionResult> SystemWarnings()
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }

    [HttpGet("plugins")]
    public async Task<IActionResult> Plugins()
    {
        var plugin = await LoadPluginAsync();
        return View(new PluginsModel(Descriptor, paymentPluginManager.IsPluginActive(plugin),
            widgetSettings.ActiveWidgetSystemNames.Contains(Descriptor.SystemName, StringComparer.OrdinalIgnoreCase),
            plugin.GetConfigurationPageUrl(), await storeContext.GetActiveStoreScopeConfigurationAsync()));
    }

    [HttpPost("plugins/install")]
    public async Task<IActionResult> Install()
    {
        // The plugin is installed at once and Installed is set only in memory, whereas nopCommerce
        // marks the plugin for installation and runs InstallAsync after an application restart.
        await (await LoadPluginAsync()).InstallAsync();
        Descriptor.Installed = true;
        notificationService.SuccessNotification("The plugin has been installed.");
        return RedirectToAction(nameof(Plugins));
    }

    [HttpPost("plugins/update")]
    public async Task<IActionResult> Update(string currentVersion, string targetVersion)
    {
        await (await LoadPluginAsync()).UpdateAsync(currentVersion ?? Descriptor.Version, targetVersion ?? Descriptor.Version);
        notificationService.SuccessNotification("The plugin has been updated.");
        return RedirectToAction(nameof(Plugins));
    }

    [HttpPost("plugins/uninstall")]
    public async Task<IActionResult> Uninstall()
    {
        await (await LoadPluginAsync()).UninstallAsync();
        Descriptor.Installed = false;
        notificationService.SuccessNotification("The plugin has been uninstalled.");
        return RedirectToAction(nameof(Plugins));
    }

    /// <summary>Sets the admin's store scope of the configuration pages (0 = all stores), then goes back.</summary>
    [HttpGet("storescope")]
    public async Task<IActionResult> StoreScope(int storeId, string returnUrl)
    {
        await storeContext.SetActiveStoreScopeConfigurationAsync(storeId);
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction(nameof(Plugins));
    }
}
