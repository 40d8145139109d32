// Stand-in of nopCommerce's order processing service (Nop.Services.Orders): placing orders through the payment method,
// payment status changes, offline and online payment operations, for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Payments;

namespace Nop.Services.Orders;

public class PlaceOrderResult : ResultWithErrors
{
    public Order PlacedOrder { get; set; }
}

public interface IOrderProcessingService
{
    /// <summary>Places the order of the request's customer cart: computes the total, calls the payment method's
    /// ProcessPaymentAsync, creates the order, its items and a note, then clears the cart.</summary>
    Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);

    /// <summary>Keeps the payment request in the session (null removes it).</summary>
    Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest);

    Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);

    Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);

    bool CanMarkOrderAsAuthorized(Order order);

    Task MarkAsAuthorizedAsync(Order order);

    bool CanVoidOffline(Order order);

    Task VoidOfflineAsync(Order order);

    bool CanRefundOffline(Order order);

    Task RefundOfflineAsync(Order order);

    bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);

    Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);

    /// <summary>Captures an authorized payment through its payment method; returns the errors.</summary>
    Task<IList<string>> CaptureAsync(Order order);

    /// <summary>Refunds the order total through the payment method; returns the errors.</summary>
    Task<IList<string>> RefundAsync(Order order);

    /// <summary>Refunds part of a paid order through the payment method; returns the errors.</summary>
    Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);

    /// <summary>Voids an authorized payment through the payment method; returns the errors.</summary>
    Task<IList<string>> VoidAsync(Order order);
}

public class OrderProcessingService(IOrderService orderService, ICustomerService customerService, IShoppingCartService shoppingCartService,
    IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager,
    IGenericAttributeService genericAttributeService, ICurrencyService currencyService, ISettingService settingService,
    IWorkContext workContext, IHttpContextAccessor httpContextAccessor) : IOrderProcessingService
{
    private const string PaymentRequestSessionKey = "OrderPaymentInfo";

    private ISession Session => httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;

    private async Task AddNoteAsync(Order order, string note)
        => await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

    /// <summary>Pending becomes Processing once authorized or paid; a paid order that ships nothing is Complete.</summary>
    private static void CheckOrderStatus(Order order)
    {
        // Unlike nopCommerce, a shipped or delivered shipping status never moves the order to
        // Processing or Complete here; only the payment status and shipping not being required
        // count.
        if (order.OrderStatus == OrderStatus.Cancelled)
            return;
        if (order.PaymentStatus == PaymentStatus.Paid && order.ShippingStatus == ShippingStatus.ShippingNotRequired)
            order.OrderStatus = OrderStatus.Complete;
        else if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
            order.OrderStatus = OrderStatus.Processing;
    }

    private async Task SaveStatusAsync(Order order, string note)
    {
        if (order.PaymentStatus == PaymentStatus.Paid)
            order.PaidDateUtc ??= DateTime.UtcNow;
        CheckOrderStatus(order);
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, note);
    }

    private async Task<Order> InsertOrderAsync(Order order, ProcessPaymentResult paymentResult, IEnumerable<OrderItem> items)
    {
        order.OrderStatus = OrderStatus.Pending;
        order.PaymentStatus = paymentResult.NewPaymentStatus;
        order.AuthorizationTransactionId = paymentResult.AuthorizationTransactionId;
        order.AuthorizationTransactionCode = paymentResult.AuthorizationTransactionCode;
        order.AuthorizationTransactionResult = paymentResult.AuthorizationTransactionResult;
        order.CaptureTransactionId = paymentResult.CaptureTransactionId;
        order.CaptureTransactionResult = paymentResult.CaptureTransactionResult;
        order.SubscriptionTransactionId = paymentResult.SubscriptionTransactionId;
        order.RefundedAmount = 0;
        order.PaidDateUtc = null;
        order.CreatedOnUtc = DateTime.UtcNow;
        await orderService.InsertOrderAsync(order);

        // nopCommerce builds the custom order number from the order settings mask; here it is
        // always the order id.
        order.CustomOrderNumber = order.Id.ToString();
        foreach (var item in items)
        {
            item.Id = 0;
            item.OrderId = order.Id;
            item.OrderItemGuid = Guid.NewGuid();
            await orderService.InsertOrderItemAsync(item);
        }
        await SaveStatusAsync(order, "Order placed");
        return order;
    }

    /// <summary>
    /// Unlike nopCommerce, no exception is caught and turned into an error, minimum order amounts
    /// and other checks are not run, no events or emails follow, and a zero total still goes
    /// through the payment method instead of being marked paid.
    /// </summary>
    public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new PlaceOrderResult();
        var storeId = processPaymentRequest.StoreId;
        var customer = await customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        if (customer == null)
        {
            result.AddError("Customer is not set");
            return result;
        }

        var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
        if (!cart.Any())
        {
            result.AddError("Cart is empty");
            return result;
        }

        if (customer.BillingAddressId == null)
        {
            result.AddError("Billing address is not provided");
            return result;
        }

        var (orderTotal, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (orderTotal == null)
        {
            result.AddError("Order total couldn't be calculated");
            return result;
        }
        processPaymentRequest.OrderTotal = orderTotal.Value;

        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName, customer, storeId);
        if (paymentMethod == null || !paymentPluginManager.IsPluginActive(paymentMethod))
        {
            result.AddError("Payment method couldn't be loaded");
            return result;
        }

        if (processPaymentRequest.OrderGuid == Guid.Empty)
            processPaymentRequest.OrderGuid = Guid.NewGuid();

        var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
        if (!paymentResult.Success)
        {
            foreach (var error in paymentResult.Errors)
                result.AddError(error);
            return result;
        }

        var requiresShipping = await shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
        var pickupPoint = requiresShipping
            ? await genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId)
            : null;
        var shippingOption = requiresShipping
            ? await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId)
            : null;
        // The order records the primary store currency with rate 1, whereas nopCommerce records
        // the customer's working currency and its rate.
        var currencySettings = await settingService.LoadSettingAsync<CurrencySettings>(storeId);
        var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

        var items = new List<OrderItem>();
        foreach (var cartItem in cart)
        {
            var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(cartItem, true);
            var unitPrice = cartItem.Quantity == 0 ? 0 : subTotal / cartItem.Quantity;
            // Only tax-inclusive prices are filled and no tax is worked out; nopCommerce also
            // stores prices excluding tax and discounts.
            items.Add(new OrderItem
            {
                ProductId = cartItem.ProductId, Quantity = cartItem.Quantity,
                UnitPriceInclTax = unitPrice, PriceInclTax = subTotal
            });
        }

        result.PlacedOrder = await InsertOrderAsync(new Order
        {
            OrderGuid = processPaymentRequest.OrderGuid,
            StoreId = storeId,
            CustomerId = customer.Id,
            BillingAddressId = customer.BillingAddressId.Value,
            ShippingAddressId = requiresShipping && pickupPoint == null ? customer.ShippingAddressId : null,
            PickupInStore = pickupPoint != null,
            ShippingMethod = shippingOption?.Name,
            ShippingStatus = requiresShipping ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
            CustomValuesXml = processPaymentRequest.CustomValues?.SerializeToXml(),
            OrderTotal = orderTotal.Value,
            CurrencyRate = 1,
            CustomerCurrencyCode = primaryCurrency?.CurrencyCode,
            CustomerLanguageId = (await workContext.GetWorkingLanguageAsync())?.Id ?? 0
        }, paymentResult, items);

        await shoppingCartService.ClearShoppingCartAsync(customer, storeId);
        return result;
    }

    public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest)
    {
        if (Session == null)
            return;
        if (processPaymentRequest == null)
            await Session.RemoveAsync(PaymentRequestSessionKey);
        else
            await Session.SetAsync(PaymentRequestSessionKey, processPaymentRequest);
    }

    private async Task<OrderSettings> GetOrderSettingsAsync(IList<ShoppingCartItem> cart)
        => await settingService.LoadSettingAsync<OrderSettings>(cart.FirstOrDefault()?.StoreId ?? 0);

    public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
    {
        var minimum = (await GetOrderSettingsAsync(cart)).MinOrderSubtotalAmount;
        if (minimum <= 0)
            return true;
        var subTotal = 0m;
        foreach (var item in cart)
            subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
        return subTotal >= minimum;
    }

    public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
    {
        var minimum = (await GetOrderSettingsAsync(cart)).MinOrderTotalAmount;
        if (minimum <= 0)
            return true;
        var (total, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        return total >= minimum;
    }

    public bool CanMarkOrderAsPaid(Order order)
        => order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.PartiallyRefunded or PaymentStatus.Voided);

    /// <summary>
    /// nopCommerce throws when the order can't be marked paid and raises paid events; this stub
    /// applies the change without checking.
    /// </summary>
    public async Task MarkOrderAsPaidAsync(Order order)
    {
        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await SaveStatusAsync(order, "Order has been marked as paid");
    }

    public bool CanMarkOrderAsAuthorized(Order order)
        => order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

    public async Task MarkAsAuthorizedAsync(Order order)
    {
        order.PaymentStatus = PaymentStatus.Authorized;
        await SaveStatusAsync(order, "Order has been marked as authorized");
    }

    public bool CanVoidOffline(Order order) => order.PaymentStatus == PaymentStatus.Authorized;

    /// <summary>
    /// As with the other offline operations below, nothing checks the matching Can method first;
    /// nopCommerce throws when that check fails.
    /// </summary>
    public async Task VoidOfflineAsync(Order order)
    {
        order.PaymentStatus = PaymentStatus.Voided;
        await SaveStatusAsync(order, "Order has been marked as voided");
    }

    public bool CanRefundOffline(Order order) => order.PaymentStatus == PaymentStatus.Paid && order.OrderTotal > 0;

    public async Task RefundOfflineAsync(Order order)
    {
        order.RefundedAmount = order.OrderTotal;
        order.PaymentStatus = PaymentStatus.Refunded;
        await SaveStatusAsync(order, $"Order has been marked as refunded. Amount = {order.OrderTotal}");
    }

    public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
        => order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
            && amountToRefund > 0 && order.RefundedAmount + amountToRefund <= order.OrderTotal;

    public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
    {
        order.RefundedAmount += amountToRefund;
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await SaveStatusAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund}");
    }

    /// <summary>Applies a successful online operation to the stored order, or notes its errors.</summary>
    private async Task<IList<string>> ApplyAsync(int orderId, IList<string> errors, string operation, string done, Action<Order> apply)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (errors.Any())
        {
            await AddNoteAsync(order, $"Unable to {operation} order. Errors: {string.Join("; ", errors)}");
            return errors;
        }
        apply(order);
        await SaveStatusAsync(order, $"Order has been {done}");
        return errors;
    }

    public async Task<IList<string>> CaptureAsync(Order order)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        // nopCommerce throws a NopException with this message when the operation is not allowed;
        // the stub returns it as an error, and the same holds for refund, partial refund and void
        // below.
        if (paymentMethod?.SupportCapture != true || order.PaymentStatus != PaymentStatus.Authorized || order.OrderStatus == OrderStatus.Cancelled)
            return ["Cannot do capture for order."];

        // Unlike nopCommerce, an exception from the payment method is not caught into the error
        // list and propagates to the caller.
        var result = await paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order });
        return await ApplyAsync(order.Id, result.Errors, "capture", "captured", o =>
        {
            o.CaptureTransactionId = result.CaptureTransactionId;
            o.CaptureTransactionResult = result.CaptureTransactionResult;
            o.PaymentStatus = result.NewPaymentStatus;
        });
    }

    public async Task<IList<string>> RefundAsync(Order order)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (paymentMethod?.SupportRefund != true || order.PaymentStatus != PaymentStatus.Paid || order.OrderTotal <= 0)
            return ["Cannot do refund for order."];

        var amountToRefund = order.OrderTotal;
        var result = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = false });
        return await ApplyAsync(order.Id, result.Errors, "refund", "refunded", o =>
        {
            o.RefundedAmount += amountToRefund;
            o.PaymentStatus = result.NewPaymentStatus;
        });
    }

    public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (paymentMethod?.SupportPartiallyRefund != true || !CanPartiallyRefundOffline(order, amountToRefund))
            return ["Cannot do partial refund for order."];

        var result = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = true });
        return await ApplyAsync(order.Id, result.Errors, "partially refund", "partially refunded", o =>
        {
            o.RefundedAmount += amountToRefund;
            o.PaymentStatus = result.NewPaymentStatus;
        });
    }

    public async Task<IList<string>> VoidAsync(Order order)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (paymentMethod?.SupportVoid != true || order.PaymentStatus != PaymentStatus.Authorized)
            return ["Cannot do void for order."];

        var result = await paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order });
        return await ApplyAsync(order.Id, result.Errors, "void", "voided", o => o.PaymentStatus = result.NewPaymentStatus);
    }
}
