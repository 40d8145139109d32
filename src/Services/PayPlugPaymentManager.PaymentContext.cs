using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

/// <summary>
/// Manages common functions of PayPlug payment plugin
/// </summary>
public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    #region Methods

    /// <summary>
    /// Prepare the equivalent payment context from the cart
    /// </summary>
    /// <param name="cart">The cart to get the context from</param>
    /// <param name="customer">The customer of the cart</param>
    /// <param name="store">The current store</param>
    /// <param name="amountCents">The amount to pay in euro cents</param>
    /// <param name="settings">PayPlug payment settings</param>
    /// <returns>The equivalent PayPlug payment context</returns>
    public async Task<PayPlugPaymentContext> GetContextAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, long amountCents,
        PayPlugPaymentSettings settings)
    {
        var language = await _workContext.GetWorkingLanguageAsync();

        var cartItems = new List<CartLine>();
        var isDigital = true;
        foreach (var cartItem in cart)
        {
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
            if (product == null)
                continue;

            if (!product.IsDownload)
                isDigital = false;

            var (subtotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(cartItem, true);

            var (price, _) = await _taxService.GetProductPriceAsync(product, subtotal, true, customer);

            cartItems.Add(new CartLine
            {
                Name = await _localizationService.GetLocalizedAsync(product, product => product.Name, language?.Id ?? 0),
                Brand = await GetBrandNameAsync(product.Id, store),
                Sku = string.IsNullOrWhiteSpace(product.Sku) ? product.Id.ToString() : product.Sku,
                Quantity = cartItem.Quantity,
                AmountCents = await ToEurCentsAsync(price, null)
            });
        }

        var selectedPickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
            NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);

        var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);

        var delivery = isDigital && cartItems.Any() ? "digital_goods"
            : selectedPickupPoint != null ? "pickup_in_store" : "shipping_and_delivery";

        var deliveryLabel = shippingOption?.Name;
        var shippingMethod = string.IsNullOrWhiteSpace(deliveryLabel) ? "UNKNOWN" : TrimTo(deliveryLabel!, 100);

        return BuildPaymentContext(cartItems, amountCents, shippingMethod, delivery, GetExpectedDeliveryDate(settings), deliveryLabel);
    }

    /// <summary>
    /// Prepare the equivalent payment context from an order
    /// </summary>
    /// <param name="order">The order to get the context from</param>
    /// <param name="store">The current store where the order was placed</param>
    /// <param name="amountCents">The amount to pay in euro cents</param>
    /// <param name="settings">PayPlug payment settings</param>
    /// <returns>The equivalent PayPlug payment context</returns>
    public async Task<PayPlugPaymentContext> GetContextAsync(Order order, Store store, long amountCents, PayPlugPaymentSettings settings)
    {
        var cartItems = new List<CartLine>();
        var isDigital = true;
        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            if (product?.IsDownload != true)
                isDigital = false;

            cartItems.Add(new CartLine
            {
                Name = product == null
                    ? $"Product #{orderItem.ProductId}"
                    : await _localizationService.GetLocalizedAsync(product, item => item.Name, order.CustomerLanguageId),
                Brand = await GetBrandNameAsync(orderItem.ProductId, store),
                Sku = !string.IsNullOrWhiteSpace(product?.Sku) ? product.Sku : orderItem.ProductId.ToString(),
                Quantity = orderItem.Quantity,
                AmountCents = await ToEurCentsAsync(orderItem.PriceInclTax, order)
            });
        }

        var delivery = isDigital && cartItems.Any() ? "digital_goods" : order.PickupInStore ? "pickup_in_store" : "shipping_and_delivery";
        var shippingMethod = string.IsNullOrWhiteSpace(order.ShippingMethod) ? "UNKNOWN" : TrimTo(order.ShippingMethod, 100);

        return BuildPaymentContext(cartItems, amountCents, shippingMethod, delivery, GetExpectedDeliveryDate(settings), order.ShippingMethod);
    }
    #endregion
}
