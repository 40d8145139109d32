/*
 * Creates PayPlug payments in three ways: for an order already placed, for a cart before its order
 * exists, and as a merchant-initiated recurring charge on a saved card. It also aborts payments
 * that are still open, fetches payments, and maps a payment back to its nopCommerce order. The
 * order and cart paths follow the same sequence: load the store's settings and API key, settle the
 * method selection, convert the total to cents, resolve the language, build billing and shipping
 * addresses, build the request, and send it through RequestCreatePaymentAsync. The Oney payment
 * context is attached only when an Oney method is selected. Every create path writes the order
 * GUID and a creation mode into the metadata, and GetOrderGuid later reads that GUID back.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services
{
    using PayPlugPayment = MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugPayment;

    /// <summary>
    /// PayPlug payment manager.
    /// </summary>
    public partial class PayPlugPaymentManager : IPayPlugPaymentManager
    {
        /// <summary>
        /// The order already exists here, so the metadata mode is BeforePayment. When the caller
        /// passes no selection, the one derived from the order is used.
        /// </summary>
        public virtual async Task<PayPlugPayment> CreatePaymentForOrderAsync(Order order, Customer customer,
            Store store, string returnUrl, string cancelUrl,
            PayPlugMethodSelection selection = null)
        {
            if (order is null)
                throw new ArgumentNullException(nameof(order));

            var settings = await LoadSettingsAsync(order.StoreId);
            var apiKey = GetApiKey(settings);
            selection ??= GetSelectionFromOrder(order);
            // Under any flow other than DirectCheckout, a new default selection replaces whatever
            // was passed in or stored on the order. Method preselection therefore only has an
            // effect in direct checkout.
            if (settings.PaymentFlow != PaymentFlow.DirectCheckout)
                selection = new PayPlugMethodSelection(); // ==> reste ==> forcee ==> redirect 
            // Construire la demande POST api paiement

            var amountCents = await ToEurCentsAsync(order.OrderTotal, order);
            var language = await ResolveLanguageAsync(order.CustomerLanguageId);
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            var shippingAddress = order.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;
            // Shipping counts as required unless the order is marked ShippingNotRequired.
            // BuildAddressesAsync receives this flag and the order's pickup-in-store flag.
            var requiresShipping = order.ShippingStatus != ShippingStatus.ShippingNotRequired;
            // The customer's account email is passed as the fallback for a billing address that
            // has no valid email.
            var (billing, shipping) = await BuildAddressesAsync(billingAddress, customer?.Email, language, shippingAddress, requiresShipping, order.PickupInStore);
            var recurring = await IsRecurringOrderAsync(order);

            var request = await BuildCreatePaymentRequestAsync(selection, BuildDescription(settings, order.CustomOrderNumber),
                 billing, shipping, settings, BuildMetadata(order.OrderGuid, customer, store, CreateOrderMode.BeforePayment.ToString()), returnUrl, cancelUrl, amountCents, customer, store, recurring);

            // isOney is computed once. It decides whether the payment context is attached, and it
            // is also passed on to RequestCreatePaymentAsync.
            var isOney = PayPlugMethodId.IsOney(selection.Method);
            // SDK v3 & Api: paymentContext ne doit etre transmis que pour Oney (3X/4X).
            if (isOney) request.PaymentContext = await GetContextAsync(order, store, amountCents, settings);
            if (_showDebugInfo)
            {
                await LogAsync($"PayPlug payment for order #{order.Id}: amount={amountCents}, authorize={request.AuthorizedAmount.HasValue}, flow={settings.PaymentFlow}, method={selection.Method ?? "(none)"}, integration={request.Integration != null}, recurring={recurring}");
            }
            return await RequestCreatePaymentAsync(request, apiKey, recurring, isOney);
        }
        /// <summary>
        /// No order exists yet, so orderGuid is the GUID the order will be created with, and the
        /// metadata mode is AfterPayment.
        /// </summary>
        public virtual async Task<PayPlugPayment> CreatePaymentForCartAsync(IList<ShoppingCartItem> cart, Customer customer,
            Store store, Guid orderGuid, string returnUrl, string cancelUrl,
            PayPlugMethodSelection selection = null)
        {
            // A null or empty cart stops here with the localized empty-cart message, before any
            // settings are loaded or any API call is made.
            if (cart == null || !cart.Any())
                throw new NopException(await _localizationService.GetResourceAsync(PayPlugDefaults.SelectedPaymentInfoShoppingCartEmptyLocaleKey));

            var settings = await LoadSettingsAsync(store.Id);
            var apiKey = GetApiKey(settings);
            selection ??= new PayPlugMethodSelection();
            if (settings.PaymentFlow != PaymentFlow.DirectCheckout)
                selection = new PayPlugMethodSelection(); // => reste => force => redirect .

            // Item1 of the tuple is the cart total. A null total means it could not be calculated,
            // and the localized order-total message is thrown.
            var cartTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).Item1;
            if (!cartTotal.HasValue)
                throw new NopException(await _localizationService.GetResourceAsync(PayPlugDefaults.SelectedPaymentInfoOrderTotalEmptyLocaleKey));

            var amountCents = await ToEurCentsAsync(cartTotal.Value, null);
            // Passing 0 makes ResolveLanguageAsync skip the lookup by id and use the working
            // language.
            var language = await ResolveLanguageAsync(0);
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
            var shippingAddress = requiresShipping ? await _customerService.GetCustomerShippingAddressAsync(customer) : null;
            // The pickup point is a per-store customer attribute. A non-null value counts as
            // pickup in store when the shipping address is built.
            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
            customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            var (billing, shipping) = await BuildAddressesAsync(billingAddress, customer?.Email, language, shippingAddress, requiresShipping,
                pickupPoint != null);
            var recurring = await IsRecurringCartAsync(cart);

            // The "N" format gives 32 hex digits with no hyphens, and the first 8 are uppercased
            // as a short reference. For example, 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes
            // "3F2504E0".
            var idOrder = orderGuid.ToString("N")[..8].ToUpperInvariant();
            var request = await BuildCreatePaymentRequestAsync(selection, BuildDescription(settings, idOrder), billing,
                 shipping, settings, BuildMetadata(orderGuid, customer, store, CreateOrderMode.AfterPayment.ToString()), returnUrl, cancelUrl, amountCents, customer, store, recurring);
            var isOney = PayPlugMethodId.IsOney(selection.Method);
            // SDK v3 & Api: paymentContext ne doit etre transmis que pour Oney (3X/4X).
            if (isOney) request.PaymentContext = await GetContextAsync(cart, customer, store, amountCents, settings);

            if (_showDebugInfo)
            {
                await LogAsync($"PayPlug payment for cart guid={orderGuid}: amount={amountCents}, authorize={request.AuthorizedAmount.HasValue}, flow={settings.PaymentFlow}, method={selection.Method ?? "(none)"}, integration={request.Integration != null}, recurring={recurring}");
            }
            return await RequestCreatePaymentAsync(request, apiKey, recurring, isOney);
        }

        /// <summary>
        /// The card to charge is taken first from the initial order's SubscriptionTransactionId
        /// when it is a saved-card id. Otherwise the card of the initial authorization payment is
        /// fetched from PayPlug. If neither yields a saved-card id, a localized card-unavailable
        /// error is thrown.
        /// </summary>
        public virtual async Task<PayPlugPayment> CreateRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest,
            Order initialOrder, PayPlugPaymentSettings settings)
        {
            if (processPaymentRequest == null)
                throw new ArgumentNullException(nameof(processPaymentRequest));
            if (initialOrder == null)
                throw new ArgumentNullException(nameof(initialOrder));
            settings ??= await LoadSettingsAsync(initialOrder.StoreId);

            var apiKey = GetApiKey(settings);
            // Recuperation carte
            var customer = await _customerService.GetCustomerByIdAsync(initialOrder.CustomerId);
            var store = await _storeService.GetStoreByIdAsync(initialOrder.StoreId);
            var cardId = IsSavedCardId(initialOrder.SubscriptionTransactionId) ? initialOrder.SubscriptionTransactionId : null;
            if (cardId is null && !string.IsNullOrWhiteSpace(initialOrder.AuthorizationTransactionId))
            {
                // This lookup runs only when the subscription id is not a card and an
                // authorization id exists. Any API exception here propagates to the caller.
                var sourcePayment = await _apiClient.GetPaymentAsync(initialOrder.AuthorizationTransactionId, apiKey);
                if (IsSavedCardId(sourcePayment?.Card?.Id)) cardId = sourcePayment.Card.Id;
            }
            if (cardId is null)
                throw new NopException(await _localizationService.GetResourceAsync(PayPlugDefaults.SelectedPaymentInfoCardUnavailableLocaleKey));
            // Debit en cours
            var orderTotal = processPaymentRequest.OrderTotal > decimal.Zero ? processPaymentRequest.OrderTotal : initialOrder.OrderTotal;
            // A request total of zero or less falls back to the initial order's total. The amount
            // is converted using the initial order.
            var amountCents = await ToEurCentsAsync(orderTotal, initialOrder);
            var language = await ResolveLanguageAsync(initialOrder.CustomerLanguageId);
            var billingAddress = await _addressService.GetAddressByIdAsync(initialOrder.BillingAddressId);
            var shippingAddress = initialOrder.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(initialOrder.ShippingAddressId.Value) : null;
            // Billing and shipping come from the initial order's stored addresses, not from the
            // customer's current ones.
            var (billing, shipping) = await BuildAddressesAsync(billingAddress, customer?.Email, language, shippingAddress, initialOrder.ShippingStatus != ShippingStatus.ShippingNotRequired,
                initialOrder.PickupInStore);
            // Abonnement => debit deja autorise par PayPlug => pas d'autorisation a nouveau
            var request = new PayPlugCreatePaymentRequest
            {
                Amount = amountCents,
                Currency = PayPlugDefaults.Currency,
                Description = BuildDescription(settings, initialOrder.CustomOrderNumber + " (recurring)"),
                Billing = billing,
                Shipping = shipping,
                NotificationUrl = GetWebhookUrl(settings),
                Metadata = BuildMetadata(processPaymentRequest.OrderGuid, customer, store, "recurring"),
                PaymentMethod = cardId,
                Initiator = "MERCHANT"
            };
            if (_showDebugInfo)
            {
                await LogAsync($"PayPlug recurring payment order #{initialOrder.Id} guid={processPaymentRequest.OrderGuid}: amount={amountCents}, card={cardId}");
            }
            // The request charges the saved card directly with the MERCHANT initiator and carries
            // no return or cancel URL. It is sent with recurring set to true and Oney set to
            // false.
            return await RequestCreatePaymentAsync(request, apiKey, true, false);
        }

        /// <summary>
        /// Does nothing for an empty id. A payment is aborted only when PayPlug still reports it as
        /// Open. Any failure, including the status fetch, is caught so callers never see it, and it
        /// is logged only when debug info is on.
        /// </summary>
        public virtual async Task AbortAbandonedPaymentAsync(string paymentId, int storeId)
        {
            if (string.IsNullOrWhiteSpace(paymentId)) return;
            try
            {
                var settings = await LoadSettingsAsync(storeId);
                var apiKey = GetApiKey(settings);
                var payment = await _apiClient.GetPaymentAsync(paymentId, apiKey);
                if (PayPlugPaymentStatus.FromPayment(payment) == PayPlugPaymentStatus.Open)
                {
                    await _apiClient.AbortPaymentAsync(paymentId, apiKey);
                    if (_showDebugInfo) await LogAsync($"PayPlug expired before browsing, aborted order {paymentId})");
                }
            }
            catch (Exception exception)
            {
                // Non bloquant
                if (_showDebugInfo) await LogAsync($"PayPlug has failed to expire payment {paymentId}: {exception.Message}");
            }
        }

        /// <summary>
        /// live is forwarded to GetApiKey to pick the key. The call otherwise goes straight to the
        /// API client with no handling of errors.
        /// </summary>
        public virtual async Task<PayPlugPayment> GetPaymentAsync(string paymentId, int storeId, bool? live = null)
        {
            var settings = await LoadSettingsAsync(storeId);
            return await _apiClient.GetPaymentAsync(paymentId, GetApiKey(settings, live));
        }

        /// <summary>
        /// Returns null when the payment is null, the metadata entry is missing or blank, or the
        /// value is not a valid GUID.
        /// </summary>
        public virtual Guid? GetOrderGuid(PayPlugPayment payment)
        {
            var guid = payment?.GetMetadata(PayPlugDefaults.MetadataOrderGuid);
            return !string.IsNullOrWhiteSpace(guid) && Guid.TryParse(guid, out var value) ? value : null;
        }

        public virtual async Task<Order> GetNopCommerceOrderAsync(string orderGuidText)
        {
            if (string.IsNullOrWhiteSpace(orderGuidText)) return null;

            if (!Guid.TryParse(orderGuidText, out var orderGuid))
                return null;

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // When the first lookup finds nothing, up to OrderLookupRetries more lookups follow,
            // each after OrderLookupDelayMs. With 3 retries, that is at most 4 lookups and 3
            // delays before null is returned.
            for (var i = 0; order == null && i < PayPlugDefaults.OrderLookupRetries; i++)
            {
                await Task.Delay(PayPlugDefaults.OrderLookupDelayMs);
                order = await _orderService.GetOrderByGuidAsync(orderGuid);
            }

            // A found order is loaded again by its id, so the returned instance comes from
            // GetOrderByIdAsync.
            if (order != null)
                order = await _orderService.GetOrderByIdAsync(order.Id);
            return order;
        }

        /// <summary>
        /// Uses PayPlug's payment method type unless it is blank or has the form of a saved-card
        /// id. Otherwise it uses the card display when card data is present, and otherwise the
        /// plain "PayPlug" title.
        /// </summary>
        private static string BuildPaymentMethodTitle(PayPlugPayment payment)
        {
            var type = payment?.PaymentMethodType;
            if (!string.IsNullOrWhiteSpace(type) && !IsSavedCardId(type))
                return type;
            if (payment?.Card != null && payment.Card.HasData)
                return "PayPlug (Card •••• " + payment.Card.Display;
            return "PayPlug";
        }
    }
}
