/*
 * Drives the plugin's payment manager, API client and configuration page through the services the
 * host builds, and checks the rules the plugin's jobs depend on: cart scaling, Oney eligibility,
 * EUR cent conversion, order amount control, API error mapping and clamping of saved settings.
 * Each test gets its services from the shared StoreFixture, and all tests share one collection so
 * they run one at a time against the same seeded store. The tests that change shared state, the
 * primary currency or the saved configuration, restore it in a finally block so later tests see
 * the seed again.
 */
using MelveVo.Plugin.Payments.PayPlugPayment;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using PayPlugPayment.Tests.Support;
using Xunit;
using Payment = MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugPayment;

namespace PayPlugPayment.Tests.Rules;

/// <summary>The rules the jobs rest on, through the plugin's services as the host builds them.</summary>
[Collection(StoreCollection.Name)]
public class ManagerRulesTests(StoreFixture fixture)
{
    [Fact]
    public async Task Cart_context_scales_lines_down_to_the_amount_and_adds_one_remainder_line()
    {
        await fixture.WithServicesAsync(async services =>
        {
            var (manager, customer, store) = await ShopperAsync(services);
            var settings = await manager.LoadSettingsAsync(store.Id);
            // CupSet costs 2500 cents and Guide 990, so the cart totals 7970. Asking for 7000
            // scales each price by 7000/7970 and truncates: 2500 gives 2195 and 990 gives 869. The
            // scaled lines come to 4390 + 2607 = 6997, so one line of 3 cents with quantity 1
            // makes up the amount.
            var cart = Cart((Shop.CupSet, 2), (Shop.Guide, 3)); // 5000 + 2970 cents

            var scaled = (await manager.GetContextAsync(cart, customer, store, 7000, settings)).Cart;
            Assert.Equal(new long[] { 2195, 869, 3 }, scaled.Select(i => i.Price));
            Assert.Equal(new[] { 2, 3, 1 }, scaled.Select(i => i.Quantity));
            Assert.Equal(7000, scaled.Sum(i => i.TotalAmount));

            // With 8500, which is above the 7970 cart total, the prices stay as they are and a
            // single 530-cent line carries the difference.
            var below = (await manager.GetContextAsync(cart, customer, store, 8500, settings)).Cart;
            Assert.Equal(new long[] { 2500, 990, 530 }, below.Select(i => i.Price));
            Assert.Equal(8500, below.Sum(i => i.TotalAmount));

            // When the amount equals the cart total, no remainder line is added and the two
            // original lines are all that remain.
            Assert.Equal(2, (await manager.GetContextAsync(cart, customer, store, 7970, settings)).Cart.Count);
        });
    }

    [Fact]
    public async Task Oney_is_offered_within_its_amounts_to_a_mobile_phone_a_small_cart_and_an_email()
    {
        await fixture.WithServicesAsync(async services =>
        {
            var (manager, customer, store) = await ShopperAsync(services);
            var customers = services.GetRequiredService<ICustomerService>();
            var settings = await manager.LoadSettingsAsync(store.Id);
            // The settings object is changed only in memory and passed straight to
            // GetPaymentMethodsAsync without being saved. This limits the methods to card and Oney
            // for this test alone.
            settings.EnabledMethods = "card," + PayPlugMethodId.OneyX3WithFees;
            settings.AllowSaveCard = false;

            // Loads a fresh copy of the seeded customer's billing address on each call and lets
            // the caller alter it. It then asks for methods for a CupSet cart of the given
            // quantity. Card must be offered in every case, so each result isolates the Oney
            // decision.
            async Task<bool> OneyAsync(long cents, Action<Nop.Core.Domain.Common.Address> change = null, int quantity = 2, Customer buyer = null)
            {
                var billing = await customers.GetCustomerBillingAddressAsync(customer);
                change?.Invoke(billing);
                var methods = await manager.GetPaymentMethodsAsync(settings, store, buyer ?? customer, Cart((Shop.CupSet, quantity)), cents, billing, false);
                Assert.Contains(PayPlugMethodId.Card, methods);
                return methods.Contains(PayPlugMethodId.OneyX3WithFees);
            }

            // Both bounds are inclusive: 10000 and 300000 cents qualify, while one cent outside
            // either bound does not.
            Assert.True(await OneyAsync(10000));
            Assert.True(await OneyAsync(300000));
            Assert.False(await OneyAsync(9999));
            Assert.False(await OneyAsync(300001));
            // A number starting 01 is a French landline rather than a mobile, and that alone
            // removes Oney.
            Assert.False(await OneyAsync(50000, a => a.PhoneNumber = "01 23 45 67 89"));
            // The limit is on item count: 999 cups are allowed and 1000 are refused.
            Assert.True(await OneyAsync(50000, quantity: 999));
            Assert.False(await OneyAsync(50000, quantity: 1000));
            // An empty billing email still allows Oney for the seeded customer, but not for a
            // blank Customer. The email can therefore come from the buyer as well as from the
            // address.
            Assert.True(await OneyAsync(50000, a => a.Email = ""));
            Assert.False(await OneyAsync(50000, a => a.Email = "", buyer: new Customer()));
        });
    }

    [Fact]
    public async Task Eur_cents_follow_the_primary_currency_the_order_rate_or_the_eur_rate()
    {
        var eurOrder = new Order { CustomerCurrencyCode = "EUR", CurrencyRate = 0.8m };
        var usdOrder = new Order { CustomerCurrencyCode = "USD", CurrencyRate = 1.1m };

        await fixture.WithServicesAsync(async services =>
        {
            var manager = Manager(services);
            // The seeded primary currency is EUR, so no rate applies. 12.345 becomes 1234.5 cents,
            // which rounds up to 1235: the midpoint goes away from zero, not to even.
            Assert.Equal(1235, await manager.ToEurCentsAsync(12.345m));
            // With EUR as the primary currency, the USD order's 1.1 rate is ignored, so 10 stays
            // 1000 cents.
            Assert.Equal(1000, await manager.ToEurCentsAsync(10m, usdOrder));
            Assert.Equal(12.34m, await manager.FromEurCentsAsync(1234, eurOrder));
        });

        try
        {
            // Makes USD primary with EUR at 0.9. The finally block puts back EUR at 1, because the
            // currency settings are shared by every test in the collection.
            await SwitchCurrencyAsync("USD", 0.9m);
            await fixture.WithServicesAsync(async services =>
            {
                var manager = Manager(services);
                // An order placed in EUR uses its own rate: 10 × 0.8 = 8.00 EUR, so 800 cents.
                Assert.Equal(800, await manager.ToEurCentsAsync(10m, eurOrder));
                Assert.Equal(900, await manager.ToEurCentsAsync(10m));
                // Without an order, or with an order in a currency other than EUR, the store's EUR
                // rate applies: 10 × 0.9 gives 900.
                Assert.Equal(900, await manager.ToEurCentsAsync(10m, usdOrder));
                // The reverse conversion divides by the same rate: 800 cents / 0.8 = 10, and 900
                // cents / 0.9 = 10.
                Assert.Equal(10m, await manager.FromEurCentsAsync(800, eurOrder));
                Assert.Equal(10m, await manager.FromEurCentsAsync(900));
            });
        }
        finally
        {
            await SwitchCurrencyAsync("EUR", 1m);
        }
    }

    [Fact]
    public async Task Amount_control_refuses_a_mismatch_and_only_notes_a_one_cent_difference()
    {
        await fixture.WithServicesAsync(async services =>
        {
            var (manager, customer, store) = await ShopperAsync(services);
            var orders = services.GetRequiredService<IOrderService>();
            var order = new Order
            {
                OrderGuid = Guid.NewGuid(), StoreId = store.Id, CustomerId = customer.Id, OrderTotal = 50m,
                CustomerCurrencyCode = "EUR", CurrencyRate = 1m, CreatedOnUtc = DateTime.UtcNow
            };
            // The order must be stored because the manager writes order notes against its Id.
            await orders.InsertOrderAsync(order);
            async Task<int> NotesAsync() => (await orders.GetOrderNotesByOrderIdAsync(order.Id)).Count;

            await manager.ControlMontantAsync(new Payment { Amount = 5000, Currency = "EUR" }, order);
            // A payment that carries no amount is checked against its authorized amount instead,
            // and 5000 matches the 50.00 EUR order.
            await manager.ControlMontantAsync(new Payment { Authorization = new PayPlugAuthorization { AuthorizedAmount = 5000 } }, order);
            Assert.Equal(0, await NotesAsync());

            // A one-cent shortfall is accepted but recorded as a note rather than thrown.
            await manager.ControlMontantAsync(new Payment { Amount = 4999, Currency = "EUR" }, order);
            Assert.Equal(1, await NotesAsync());

            // A one-euro gap or a wrong currency throws NopException, and each refusal also adds a
            // note. That brings the total to three.
            await Assert.ThrowsAsync<NopException>(() => manager.ControlMontantAsync(new Payment { Amount = 5100, Currency = "EUR" }, order));
            await Assert.ThrowsAsync<NopException>(() => manager.ControlMontantAsync(new Payment { Amount = 5000, Currency = "USD" }, order));
            var notes = await orders.GetOrderNotesByOrderIdAsync(order.Id);
            Assert.Equal(3, notes.Count);
            // The second note, written by the 5100 refusal, must name the order so it can be
            // traced.
            Assert.Contains($"Commande={order.Id}", notes[1].Note);
        });
    }

    [Fact]
    public async Task Api_client_turns_payplug_error_bodies_into_exceptions()
    {
        await fixture.WithServicesAsync(async services =>
        {
            var client = services.GetRequiredService<IPayPlugApiClient>();

            // A wrong key yields a 401 whose message and err_ identifier are read from the error
            // body.
            var badKey = await Assert.ThrowsAsync<PayPlugException>(() => client.GetPaymentAsync("pay_rules", "sk_wrong"));
            Assert.Equal(401, badKey.Status);
            Assert.Equal("The API key is missing or invalid.", badKey.ApiMessage);
            Assert.StartsWith("err_", badKey.ErrorId);

            var badCurrency = await Assert.ThrowsAsync<PayPlugException>(() =>
                client.CreatePaymentAsync(new PayPlugCreatePaymentRequest { Amount = 5000, Currency = "USD" }, "sk_test_rules"));
            Assert.Equal(400, badCurrency.Status);
            Assert.Equal("The currency is invalid.", badCurrency.ApiMessage);
            // The 400 body's details are exposed as field names, here only currency.
            Assert.Equal(new[] { "currency" }, badCurrency.GetDetailFields());

            var unknown = await Assert.ThrowsAsync<PayPlugException>(() => client.GetPaymentAsync("pay_unknown", "sk_test_rules"));
            Assert.True(unknown.IsNotFound);

            // A blank key is reported as a 401 with the plugin's own missing-key message rather
            // than the server's.
            var noKey = await Assert.ThrowsAsync<PayPlugException>(() => client.GetPaymentAsync("pay_rules", " "));
            Assert.Equal(401, noKey.Status);
            Assert.Equal(PayPlugDefaults.ApiKeyMissing, noKey.ApiMessage);
            Assert.Null(noKey.RawBody); // no request was sent
        });
    }

    [Fact]
    public async Task Configuration_clamps_delivery_days_and_description_and_hosted_checkout_pays_before_the_order()
    {
        using var browser = new Browser();
        try
        {
            // The form is posted through the configuration page so the page's own clamping runs.
            // 75 days is saved as 60. The description is cut to 80 characters and no longer holds
            // angle brackets. Flow id 2 and mode id 1 map to hosted checkout and after-payment
            // creation.
            await Shop.ConfigureAsync(browser, ("OneyExpectedDeliveryDays", "75"), ("Description", "<b>" + new string('x', 90)),
                ("PaymentFlowId", "2"), ("CreateOrderModeId", "1"));
            var saved = await Shop.SettingsAsync(fixture);
            Assert.Equal(60, saved.OneyExpectedDeliveryDays);
            Assert.Equal("b " + new string('x', 78), saved.Description);
            Assert.Equal(PaymentFlow.HostedCheckout, saved.PaymentFlow);
            Assert.Equal(CreateOrderMode.AfterPayment, saved.CreateOrderMode);

            // Posted without flow 2, the same mode id 1 is saved as BeforePayment, so the saved
            // order mode depends on the chosen flow. A negative day count is raised to 0.
            await Shop.ConfigureAsync(browser, ("OneyExpectedDeliveryDays", "-5"), ("CreateOrderModeId", "1"));
            saved = await Shop.SettingsAsync(fixture);
            Assert.Equal(0, saved.OneyExpectedDeliveryDays);
            Assert.Equal(CreateOrderMode.BeforePayment, saved.CreateOrderMode);
        }
        finally
        {
            // Posting with no overrides in finally resets the shared configuration even when an
            // assertion fails.
            await Shop.ConfigureAsync(browser);
        }
    }

    /// <summary>
    /// The cast throws InvalidCastException if another implementation of IPayPlugPaymentManager is
    /// registered.
    /// </summary>
    private static PayPlugPaymentManager Manager(IServiceProvider services) =>
        (PayPlugPaymentManager)services.GetRequiredService<IPayPlugPaymentManager>();

    /// <summary>The manager, the seeded customer (French billing address, mobile phone) and the store.</summary>
    private static async Task<(PayPlugPaymentManager Manager, Customer Customer, Store Store)> ShopperAsync(IServiceProvider services) =>
        (Manager(services), await services.GetRequiredService<ICustomerService>().GetDefaultCustomerAsync(),
            await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync());

    /// <summary>
    /// Builds unsaved cart items that carry only product id and quantity. The manager resolves
    /// prices from the catalog products.
    /// </summary>
    private static IList<ShoppingCartItem> Cart(params (int ProductId, int Quantity)[] lines) =>
        lines.Select(l => new ShoppingCartItem { ProductId = l.ProductId, Quantity = l.Quantity, ShoppingCartType = ShoppingCartType.ShoppingCart }).ToList();

    /// <summary>Makes <paramref name="primaryCode"/> the primary store currency and sets the EUR rate (the seed: EUR, 1).</summary>
    private Task SwitchCurrencyAsync(string primaryCode, decimal eurRate) => fixture.WithServicesAsync(async services =>
    {
        var currencyService = services.GetRequiredService<ICurrencyService>();
        var settingService = services.GetRequiredService<ISettingService>();
        var currencySettings = await settingService.LoadSettingAsync<CurrencySettings>();
        // The primary currency is saved through the settings first; the EUR rate is then written
        // straight through the repository.
        currencySettings.PrimaryStoreCurrencyId = (await currencyService.GetCurrencyByCodeAsync(primaryCode)).Id;
        await settingService.SaveSettingAsync(currencySettings);

        var eur = await currencyService.GetCurrencyByCodeAsync("EUR");
        eur.Rate = eurRate;
        await services.GetRequiredService<Repository<Currency>>().UpdateAsync(eur);
    });
}
