// Stand-in of nopCommerce's Nop.Services.Orders (orders, notes, shopping cart and totals) for the PayPlug plugin.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Payments;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<Order> GetOrderByGuidAsync(Guid orderGuid);

    /// <summary>All orders, newest first.</summary>
    Task<IList<Order>> GetAllOrdersAsync();

    Task InsertOrderAsync(Order order);

    Task UpdateOrderAsync(Order order);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task InsertOrderItemAsync(OrderItem orderItem);

    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService(Repository<Order> orderRepository, Repository<OrderItem> orderItemRepository, Repository<OrderNote> orderNoteRepository)
    : IOrderService
{
    public Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

    public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
        => Task.FromResult(orderGuid == Guid.Empty ? null : orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

    /// <summary>
    /// nopCommerce's search takes filters and paging and returns a paged list; this returns every
    /// order.
    /// </summary>
    public Task<IList<Order>> GetAllOrdersAsync() => Task.FromResult<IList<Order>>(orderRepository.Table.OrderByDescending(o => o.Id).ToList());

    public Task InsertOrderAsync(Order order) => orderRepository.InsertAsync(order);

    public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

    public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
        => Task.FromResult<IList<OrderItem>>(orderItemRepository.Table.Where(i => i.OrderId == orderId).ToList());

    public Task InsertOrderItemAsync(OrderItem orderItem) => orderItemRepository.InsertAsync(orderItem);

    public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId)
        => Task.FromResult<IList<OrderNote>>(orderNoteRepository.Table.Where(n => n.OrderId == orderId).ToList());

    public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);
}

public interface IShoppingCartService
{
    Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);

    /// <summary>Adds the product to the cart (or raises the quantity of its line); returns warnings, none here.</summary>
    Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);

    Task ClearShoppingCartAsync(Customer customer, int storeId);

    /// <summary>Whether a product of the cart is shipped.</summary>
    Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);

    /// <summary>Whether a product of the cart is recurring.</summary>
    Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);

    /// <summary>Unit price × quantity (no discounts here; applied discounts are given by name).</summary>
    Task<(decimal subTotal, decimal discountAmount, List<string> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
        ShoppingCartItem shoppingCartItem, bool includeDiscounts);
}

public class ShoppingCartService(Repository<ShoppingCartItem> cartRepository, IProductService productService) : IShoppingCartService
{
    public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        => Task.FromResult<IList<ShoppingCartItem>>(cartRepository.Table
            .Where(i => i.CustomerId == customer?.Id && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId))
            .ToList());

    public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1)
    {
        // Lines are matched by product only, whereas nopCommerce also compares attributes and
        // rental dates and validates the addition.
        var item = (await GetShoppingCartAsync(customer, shoppingCartType, storeId)).FirstOrDefault(i => i.ProductId == product.Id);
        if (item == null)
            await cartRepository.InsertAsync(new ShoppingCartItem
            {
                CustomerId = customer.Id, ProductId = product.Id, ShoppingCartType = shoppingCartType, StoreId = storeId,
                Quantity = quantity
            });
        else
        {
            item.Quantity += quantity;
            await cartRepository.UpdateAsync(item);
        }
        return new List<string>();
    }


    public async Task ClearShoppingCartAsync(Customer customer, int storeId)
    {
        foreach (var item in await GetShoppingCartAsync(customer, null, storeId))
            await cartRepository.DeleteAsync(item);
    }

    private async Task<bool> AnyProductAsync(IList<ShoppingCartItem> shoppingCart, Func<Product, bool> predicate)
    {
        foreach (var item in shoppingCart)
            if (await productService.GetProductByIdAsync(item.ProductId) is { } product && predicate(product))
                return true;
        return false;
    }

    public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart) => AnyProductAsync(shoppingCart, p => p.IsShipEnabled);

    public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart) => AnyProductAsync(shoppingCart, p => p.IsRecurring);

    public async Task<(decimal subTotal, decimal discountAmount, List<string> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
        ShoppingCartItem shoppingCartItem, bool includeDiscounts)
    {
        var product = await productService.GetProductByIdAsync(shoppingCartItem.ProductId);
        // Tier prices and attribute adjustments are ignored, and a missing product counts as zero.
        return ((product?.Price ?? 0) * shoppingCartItem.Quantity, 0m, new List<string>(), null);
    }
}

public interface IOrderTotalCalculationService
{
    /// <summary>Sum of the lines, plus shipping (none here), plus the additional fee of the customer's selected payment method
    /// when <paramref name="usePaymentMethodAdditionalFee"/>; no discounts, gift cards or reward points here.</summary>
    Task<(decimal? shoppingCartTotal, decimal discountAmount, List<string> appliedDiscounts, List<string> appliedGiftCards,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);

    /// <summary>The fee, or that percentage of the cart subtotal when <paramref name="usePercentage"/>.</summary>
    Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
}

public class OrderTotalCalculationService(IShoppingCartService shoppingCartService, ICustomerService customerService,
    IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager) : IOrderTotalCalculationService
{
    private async Task<decimal> GetSubTotalAsync(IList<ShoppingCartItem> cart)
    {
        var subTotal = 0m;
        foreach (var item in cart)
            subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
        return subTotal;
    }

    public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<string> appliedDiscounts, List<string> appliedGiftCards,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
    {
        var total = await GetSubTotalAsync(cart);

        if (usePaymentMethodAdditionalFee && cart.Any())
        {
            var customer = await customerService.GetCustomerByIdAsync(cart[0].CustomerId);
            var systemName = customer == null ? null
                : await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
            if (await paymentPluginManager.LoadPluginBySystemNameAsync(systemName) is { } paymentMethod)
                total += await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
        }

        // No tax is added and the total is never null, whereas nopCommerce returns null when
        // shipping can't be computed.
        return (Math.Round(total, 2), 0m, new List<string>(), new List<string>(), 0, 0m);
    }

    public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
    {
        if (!usePercentage || fee <= 0)
            return fee;
        return Math.Round(await GetSubTotalAsync(cart) * fee / 100m, 2);
    }
}
