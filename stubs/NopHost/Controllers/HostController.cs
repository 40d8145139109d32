// Stand-in of the nopCommerce host program: base of the host's controllers (loads the payment plugin) and the page models.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace NopHost.Controllers;

public abstract class HostController : Controller
{
    private IServiceProvider Services => HttpContext.RequestServices;

    /// <summary>The descriptor of the payment plugin the host registered.</summary>
    protected PluginDescriptor Descriptor => Services.GetRequiredService<PluginRegistry>().GetPluginDescriptors()
        .First(d => typeof(IPaymentMethod).IsAssignableFrom(d.PluginType));

    /// <summary>The payment plugin, created in this request's scope through the payment plugin manager.</summary>
    protected async Task<IPaymentMethod> LoadPluginAsync()
        => await Services.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(Descriptor.SystemName);

    /// <summary>The order with its notes and custom values.</summary>
    protected async Task<OrderModel> PrepareOrderModelAsync(Order order)
    {
        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml);
        return new OrderModel(order, await Services.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id), customValues);
    }
}

public record OrderModel(Order Order, IList<OrderNote> Notes, CustomValues CustomValues);

public record CartLine(ShoppingCartItem Item, Product Product, decimal SubTotal);

public record HomeModel(IList<CartLine> Lines, decimal? Total, IList<Product> Products);

public record CheckoutModel(PluginDescriptor Descriptor, bool Active, bool Hidden, string Description, decimal Fee, decimal? Total);

public record PaymentInfoPageModel(Type PublicViewComponent, IList<(string Zone, Type ViewComponent)> Widgets);

public record WarningsModel(IList<string> Warnings, string ReturnUrl);

public record PluginsModel(PluginDescriptor Descriptor, bool PaymentActive, bool WidgetActive, string ConfigurationPageUrl, int StoreScope);

public record SystemWarningsModel(IList<Nop.Web.Areas.Admin.Models.Common.SystemWarningModel> Warnings);
