/*
 * Exercises the PayPlug plugin's later checkout jobs end to end. Each test drives the shop through
 * a Browser session, answers PayPlug's hosted page, and then checks the result in two places: the
 * shop's order, read through services the fixture resolves, and the PayPlug payment, read with
 * Shop.PaymentAtPayPlugAsync. PayAfterAsync pays first and lets the return place the order.
 * PlaceOrderAsync confirms the checkout first and lands on the payment page. Webhook results
 * arrive late, so those tests poll instead of reading once. Where a test saves a card or swaps the
 * billing address, it removes or restores it before it ends.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PayPlugPayment;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using PayPlugPayment.Tests.Support;
using Xunit;

namespace PayPlugPayment.Tests.Jobs;

/// <summary>Jobs 11 to 20: failures, notifications, capture, refund, void, saved cards, recurring, Oney, client log, amount control.</summary>
[Collection(StoreCollection.Name)]
public class PaymentJobsTests(StoreFixture fixture)
{
    /// <summary>
    /// Visa starts with 4, which Store.Pay brands Visa. Declined ends in 0002, which Store.Pay
    /// refuses at once. DeclinedLater ends in 0341: Store.Pay accepts it, but Store.Charge refuses
    /// it when the saved card is charged again.
    /// </summary>
    private const string Visa = "4242424242424242", Declined = "4000000000000002", DeclinedLater = "4000000000000341";
    private const string Refused = "The payment was refused: the card was declined.";

    [Fact]
    public async Task Refused_payment_shows_the_reason_and_a_retry_link_to_a_new_hosted_page()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var (orderId, payUrl, _) = await PlaceOrderAsync(browser);

        // The declined number gives the payment the card_declined failure, so the return shows the
        // shop's error page instead of the completed page.
        var page = await Shop.AnswerHostedPageAsync(browser, payUrl, cardNumber: Declined);

        Assert.Contains(Refused, page);
        // The href is read from raw HTML and may still hold entities such as &amp;, so it is
        // decoded before being requested.
        var retry = Regex.Match(page, "<a href=\"([^\"]+)\">Try to pay again</a>").Groups[1].Value;
        await browser.GetPageAsync(WebUtility.HtmlDecode(retry));
        var newPayment = Shop.PaymentIdOf(browser.LastUrl.ToString());
        Assert.StartsWith($"{StoreFixture.ApiUrl}/pay/", browser.LastUrl.ToString());
        Assert.NotEqual(Shop.PaymentIdOf(payUrl), newPayment);
        // The order follows the latest attempt: its AuthorizationTransactionId now names the new
        // payment, not the refused one.
        Assert.Equal(newPayment, (await Shop.GetOrderAsync(fixture, orderId)).Order.AuthorizationTransactionId);
    }

    [Fact]
    public async Task Webhook_marks_orders_paid_or_authorized_and_voids_a_failed_authorization()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var (paidId, paidUrl, _) = await PlaceOrderAsync(browser);
        await browser.PostAsync(paidUrl, ("action", "pay"), ("card_number", Visa)); // the customer does not come back
        // Only PayPlug's notification can mark this order paid. Store.Notify posts it in the
        // background about 500 ms after payment, so the status is polled.
        Assert.Equal(PaymentStatus.Paid, (await Shop.WaitForOrderAsync(fixture, paidId, o => o.PaymentStatus == PaymentStatus.Paid)).PaymentStatus);

        // TransactModeId 1 is Authorize. Store.Settle then sets AuthorizedAt and an ExpiresAt 7 *
        // 86400 seconds later instead of IsPaid, so the webhook leads to Authorized.
        await Shop.ConfigureAsync(browser, ("CreateOrderModeId", "1"), ("TransactModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var (authorizedId, authorizedUrl, _) = await PlaceOrderAsync(browser);
        await browser.PostAsync(authorizedUrl, ("action", "pay"), ("card_number", Visa));
        Assert.Equal(PaymentStatus.Authorized,
            (await Shop.WaitForOrderAsync(fixture, authorizedId, o => o.PaymentStatus == PaymentStatus.Authorized)).PaymentStatus);

        var paymentId = Shop.PaymentIdOf(authorizedUrl);
        // Aborting the authorized payment and then posting the webhook by hand, with the fields
        // Store.NotifyPayment sends, reproduces a failed authorization; the plugin voids the
        // order.
        await Shop.PayPlugAsync(HttpMethod.Patch, $"{StoreFixture.ApiUrl}/v1/payments/{paymentId}", new { aborted = true });
        await Shop.PayPlugAsync(HttpMethod.Post, $"{StoreFixture.HostUrl}/Plugins/PaymentPayPlugPayment/Webhook",
            new { id = paymentId, @object = "payment", is_live = false });
        Assert.Equal(PaymentStatus.Voided,
            (await Shop.WaitForOrderAsync(fixture, authorizedId, o => o.PaymentStatus == PaymentStatus.Voided)).PaymentStatus);
    }

    [Fact]
    public async Task Webhook_places_the_order_when_the_customer_never_comes_back()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        // With default settings the order is placed after payment, so StartPayment only returns
        // the hosted page url and no order exists yet.
        var payUrl = (string)(await Shop.StartPaymentAsync(browser))["redirectUrl"];
        await browser.PostAsync(payUrl, ("action", "pay"), ("card_number", Visa));

        var paymentId = Shop.PaymentIdOf(payUrl);
        // The payment's metadata holds the order guid under PayPlugDefaults.MetadataOrderGuid. It
        // is the only link to the order the webhook creates, so the order is looked up by it.
        var guid = Guid.Parse((string)(await Shop.PaymentAtPayPlugAsync(paymentId)).SelectToken("metadata." + PayPlugDefaults.MetadataOrderGuid));
        Order order = null;
        // order is assigned inside the polled condition so its last read survives the loop. The
        // null-conditional covers polls made before the webhook has created the order.
        await WaitUntilAsync(async () => (order = await fixture.WithServicesAsync(s =>
            s.GetRequiredService<IOrderService>().GetOrderByGuidAsync(guid)))?.PaymentStatus == PaymentStatus.Paid);
        Assert.Equal(PaymentStatus.Paid, order?.PaymentStatus);
        Assert.Equal(paymentId, order.AuthorizationTransactionId);
    }

    [Fact]
    public async Task Refunds_made_at_PayPlug_refund_the_order_and_admin_refunds_count_once()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        var orderId = await PayAfterAsync(browser);
        var refunds = $"{StoreFixture.ApiUrl}/v1/payments/{(await Shop.GetOrderAsync(fixture, orderId)).Order.AuthorizationTransactionId}/refunds";

        // PayPlug amounts are in cents: 1000 is 10.00 EUR of the 50.00 EUR order, hence
        // PartiallyRefunded with RefundedAmount 10.
        await Shop.PayPlugAsync(HttpMethod.Post, refunds, new { amount = 1000 });
        var order = await Shop.WaitForOrderAsync(fixture, orderId, o => o.PaymentStatus == PaymentStatus.PartiallyRefunded);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (order.PaymentStatus, order.RefundedAmount));
        // An empty body refunds the remaining 40.00 EUR, so the notification brings RefundedAmount
        // to 50 and the status to Refunded.
        await Shop.PayPlugAsync(HttpMethod.Post, refunds, new { });
        order = await Shop.WaitForOrderAsync(fixture, orderId, o => o.PaymentStatus == PaymentStatus.Refunded);
        Assert.Equal((PaymentStatus.Refunded, 50m), (order.PaymentStatus, order.RefundedAmount));

        await Shop.RefillCartAsync(browser);
        var adminId = await PayAfterAsync(browser);
        await browser.PostPageAsync($"/admin/order/{adminId}/partialrefund", ("amount", "10.00"));
        await WaitUntilAsync(async () => (await Shop.GetOrderAsync(fixture, adminId)).Notes
            .Any(n => n.Note.Contains("Amount refunded: 10.00 EUR"))); // the refund's notification was handled
        order = (await Shop.GetOrderAsync(fixture, adminId)).Order;
        // After both the admin refund and its notification were handled, RefundedAmount is still
        // 10, so the same refund was not added twice.
        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (order.PaymentStatus, order.RefundedAmount));
    }

    [Fact]
    public async Task Authorized_order_is_captured_from_admin()
    {
        using var browser = new Browser();
        // In Authorize mode the payment is only authorized, so the admin capture must both pay it
        // at PayPlug and mark the order Paid.
        await Shop.ConfigureAsync(browser, ("TransactModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var orderId = await PayAfterAsync(browser);
        Assert.Equal(PaymentStatus.Authorized, (await Shop.GetOrderAsync(fixture, orderId)).Order.PaymentStatus);

        await browser.PostPageAsync($"/admin/order/{orderId}/capture");

        var order = (await Shop.GetOrderAsync(fixture, orderId)).Order;
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.True((bool)(await Shop.PaymentAtPayPlugAsync(order.AuthorizationTransactionId))["is_paid"]);
    }

    [Fact]
    public async Task Admin_refunds_fully_or_partially_above_the_minimum()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        var fullId = await PayAfterAsync(browser);
        await browser.PostPageAsync($"/admin/order/{fullId}/refund");
        var full = (await Shop.GetOrderAsync(fixture, fullId)).Order;
        Assert.Equal((PaymentStatus.Refunded, 50m), (full.PaymentStatus, full.RefundedAmount));
        // The full refund sends the whole 50.00 EUR, recorded at PayPlug as 5000 cents.
        Assert.Equal(5000, (long)(await Shop.PaymentAtPayPlugAsync(full.AuthorizationTransactionId))["amount_refunded"]);

        await Shop.RefillCartAsync(browser);
        var partId = await PayAfterAsync(browser);
        await browser.PostPageAsync($"/admin/order/{partId}/partialrefund", ("amount", "10.00"));
        // 0.05 EUR is under the 0.10 EUR minimum, so this second refund is refused. The order and
        // amount_refunded stay at the first 10.00 EUR, which is 1000 cents.
        var page = await browser.PostPageAsync($"/admin/order/{partId}/partialrefund", ("amount", "0.05"));
        Assert.Contains("The minimum refund amount is 0.10 EUR", page);
        var part = (await Shop.GetOrderAsync(fixture, partId)).Order;
        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (part.PaymentStatus, part.RefundedAmount));
        Assert.Equal(1000, (long)(await Shop.PaymentAtPayPlugAsync(part.AuthorizationTransactionId))["amount_refunded"]);
    }

    [Fact]
    public async Task Authorized_order_is_voided_from_admin()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("TransactModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var orderId = await PayAfterAsync(browser);

        await browser.PostPageAsync($"/admin/order/{orderId}/void");

        var order = (await Shop.GetOrderAsync(fixture, orderId)).Order;
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
        // Voiding the authorization aborts the payment at PayPlug, which shows as failure code
        // aborted.
        Assert.Equal("aborted", (string)(await Shop.PaymentAtPayPlugAsync(order.AuthorizationTransactionId)).SelectToken("failure.code"));
    }

    [Fact]
    public async Task Saved_card_is_recorded_offered_charged_and_forgotten()
    {
        using var browser = new Browser();
        // With AllowSaveCard and the box ticked, Store.Pay gives the card an id from
        // NewId("card"), which is card_ plus 22 hex digits, and keeps it in Store.Cards.
        await Shop.ConfigureAsync(browser, ("AllowSaveCard", "true"));
        await Shop.RefillCartAsync(browser);
        var firstId = await PayAfterAsync(browser, saveCard: true);
        var cardId = (string)(await Shop.PaymentAtPayPlugAsync((await Shop.GetOrderAsync(fixture, firstId)).Order.AuthorizationTransactionId)).SelectToken("card.id");
        Assert.StartsWith("card_", cardId);
        // The shop also keeps the id as the default customer's saved card attribute, which makes
        // checkout offer saved_card.
        Assert.Contains(cardId, await SavedCardAsync());
        await Shop.RefillCartAsync(browser);
        Assert.Contains("value=\"saved_card\"", await browser.GetPageAsync("/checkout/paymentinfo"));

        // With the order placed first, saved_card is charged at once. Store.Charge copies the
        // saved Card onto the new payment, so both payments carry the same card id.
        await Shop.ConfigureAsync(browser, ("AllowSaveCard", "true"), ("CreateOrderModeId", "1"));
        var (orderId, url, _) = await PlaceOrderAsync(browser, "saved_card");
        Assert.EndsWith($"/checkout/completed/{orderId}", url); // no hosted page
        var order = (await Shop.GetOrderAsync(fixture, orderId)).Order;
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(cardId, (string)(await Shop.PaymentAtPayPlugAsync(order.AuthorizationTransactionId)).SelectToken("card.id"));

        // ForgetCard clears the attribute and also deletes the card at PayPlug, so a second delete
        // gets 404.
        await browser.PostAsync("/Plugins/PaymentPayPlugPayment/ForgetCard");
        Assert.Null(await SavedCardAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Shop.PayPlugAsync(HttpMethod.Delete, $"{StoreFixture.ApiUrl}/v1/cards/{cardId}")).Status);
    }

    [Fact]
    public async Task Refused_saved_card_is_declined_without_a_hosted_page()
    {
        // StartPayment answers "Please choose an available payment method." to saved_card (IsMethodEnabled asks for method ""),
        // so the refused card is charged here through the order's payment (BeforePayment), which keeps the card.
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("AllowSaveCard", "true"));
        await Shop.RefillCartAsync(browser);
        // The 0341 number passes on the hosted page and is saved, so only the later charge of the
        // saved card is refused.
        await PayAfterAsync(browser, saveCard: true, cardNumber: DeclinedLater);

        await Shop.ConfigureAsync(browser, ("AllowSaveCard", "true"), ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var (orderId, _, page) = await PlaceOrderAsync(browser, "saved_card");
        // Forgetting the card at once keeps it from reaching later tests through the shared
        // default customer.
        await browser.PostAsync("/Plugins/PaymentPayPlugPayment/ForgetCard");

        Assert.Contains(Refused, page);
        Assert.Contains($"Redirect?orderId={orderId}", page);
        Assert.Equal(PaymentStatus.Pending, (await Shop.GetOrderAsync(fixture, orderId)).Order.PaymentStatus);
    }

    [Fact]
    public async Task Saved_card_unknown_at_PayPlug_falls_back_to_the_hosted_card_page()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("AllowSaveCard", "true"));
        await Shop.RefillCartAsync(browser);
        var firstId = await PayAfterAsync(browser, saveCard: true);
        var cardId = (string)(await Shop.PaymentAtPayPlugAsync((await Shop.GetOrderAsync(fixture, firstId)).Order.AuthorizationTransactionId)).SelectToken("card.id");
        // Deleting the card at PayPlug leaves the shop's saved card attribute pointing at an id
        // PayPlug no longer knows.
        Assert.Equal(HttpStatusCode.NoContent, (await Shop.PayPlugAsync(HttpMethod.Delete, $"{StoreFixture.ApiUrl}/v1/cards/{cardId}")).Status);

        await Shop.ConfigureAsync(browser, ("AllowSaveCard", "true"), ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var (_, url, _) = await PlaceOrderAsync(browser, "saved_card");
        await browser.PostAsync("/Plugins/PaymentPayPlugPayment/ForgetCard");

        Assert.StartsWith($"{StoreFixture.ApiUrl}/pay/pay_", url);
    }

    [Fact]
    public async Task Recurring_order_charges_its_card_each_cycle_until_cancelled()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        // A subscription in the cart makes the order recurring. Its first payment keeps the card,
        // whose id becomes SubscriptionTransactionId.
        await Shop.RefillCartAsync(browser, (Shop.Subscription, 1));
        var orderId = await PayAfterAsync(browser);
        var order = (await Shop.GetOrderAsync(fixture, orderId)).Order;
        var cardId = (string)(await Shop.PaymentAtPayPlugAsync(order.AuthorizationTransactionId)).SelectToken("card.id");
        Assert.StartsWith("card_", order.SubscriptionTransactionId);
        Assert.Equal(cardId, order.SubscriptionTransactionId);

        // The admin's recurring run creates a new payment on that card. The page names it as the
        // authorization transaction, and the regex reads its pay_ id.
        var page = await browser.PostPageAsync($"/admin/order/{orderId}/recurring");
        var cycle = await Shop.PaymentAtPayPlugAsync(Regex.Match(page, @"authorization transaction (pay_\w+)").Groups[1].Value);
        Assert.True((bool)cycle["is_paid"]);
        Assert.Equal(cardId, (string)cycle.SelectToken("card.id"));

        await browser.PostPageAsync($"/admin/order/{orderId}/cancelrecurring");
        // Cancelling the recurring order deletes the card at PayPlug.
        Assert.Equal(HttpStatusCode.NotFound, (await Shop.PayPlugAsync(HttpMethod.Delete, $"{StoreFixture.ApiUrl}/v1/cards/{cardId}")).Status);
    }

    [Fact]
    public async Task Oney_payment_sends_the_cart_and_falls_back_to_card_when_refused()
    {
        using var browser = new Browser();
        // Oney is enabled next to card. Four cup sets make a 100.00 EUR cart, which Oney accepts.
        await Shop.ConfigureAsync(browser, ("SelectedMethodIds", "card,oney_x3_with_fees"));
        await Shop.RefillCartAsync(browser, (Shop.CupSet, 4));

        var billingId = await SetBillingPhoneAsync("01 42 68 53 00", null); // a landline: Oney answers 422
        // finally puts the original billing address back even if the fallback assertion fails, so
        // later payments use it.
        try
        {
            var fallback = await StartedPaymentAsync(browser, "oney_x3_with_fees");
            // When Oney refuses, the plugin starts a card payment instead of failing.
            Assert.Equal("card", (string)fallback["payment_method"]);
        }
        finally
        {
            await SetBillingPhoneAsync(null, billingId);
        }

        var oney = await StartedPaymentAsync(browser, "oney_x3_with_fees");
        Assert.Equal("oney_x3_with_fees", (string)oney["payment_method"]);
        var cart = (JArray)oney.SelectToken("payment_context.cart");
        Assert.NotNull(cart);
        // total_amount is in cents, and the lines sum to 10000, the 100.00 EUR of four cups.
        Assert.Equal(10000, cart.Sum(line => (long)line["total_amount"]));

        // The cart is sent as well when the order is placed first and the payment is created for
        // that order.
        await Shop.ConfigureAsync(browser, ("SelectedMethodIds", "card,oney_x3_with_fees"), ("CreateOrderModeId", "1"));
        var (_, url, _) = await PlaceOrderAsync(browser, "oney_x3_with_fees");
        var fromOrder = await Shop.PaymentAtPayPlugAsync(Shop.PaymentIdOf(url));
        Assert.Equal("oney_x3_with_fees", (string)fromOrder["payment_method"]);
        Assert.Equal(10000, fromOrder.SelectToken("payment_context.cart").Sum(line => (long)line["total_amount"]));
        Assert.Equal("Stand-in Ceramics", (string)fromOrder.SelectToken("payment_context.cart[0].brand"));
    }

    [Fact]
    public async Task Client_log_is_written_only_when_debug_is_on()
    {
        using var browser = new Browser();
        // Fresh GUID markers keep lines from earlier runs or tests from matching either assertion.
        string on = "client-on-" + Guid.NewGuid().ToString("N"), off = "client-off-" + Guid.NewGuid().ToString("N");
        await Shop.ConfigureAsync(browser, ("showDebugInfo", "true"));
        var logged = await browser.PostAsync("/Plugins/PaymentPayPlugPayment/ClientLog", ("message", on));
        Assert.Contains("\"logged\":true", await logged.Content.ReadAsStringAsync());

        // Without arguments the configuration posts debug off, so this message must not be
        // written.
        await Shop.ConfigureAsync(browser);
        await browser.PostAsync("/Plugins/PaymentPayPlugPayment/ClientLog", ("message", off));

        var log = await File.ReadAllTextAsync(await fixture.WithServicesAsync(s =>
            Task.FromResult(s.GetRequiredService<ZENDATRALogger>().GetLogFilePath())));
        Assert.Contains(on, log);
        Assert.DoesNotContain(off, log);
    }

    [Fact]
    public async Task Payment_differing_from_its_order_total_is_refused()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var (orderId, payUrl, _) = await PlaceOrderAsync(browser);
        // The total is raised to 60 after the 50.00 EUR payment was created. WithServicesAsync
        // needs a result, hence the returned order.
        await fixture.WithServicesAsync(async s =>
        {
            var orders = s.GetRequiredService<IOrderService>();
            var order = await orders.GetOrderByIdAsync(orderId);
            order.OrderTotal = 60m;
            await orders.UpdateOrderAsync(order);
            return order;
        });

        // The card payment succeeds at PayPlug. The plugin then finds the payment amount differs
        // from the order total, keeps the order Pending, shows an error with a retry link and
        // notes both amounts.
        var page = await Shop.AnswerHostedPageAsync(browser, payUrl);

        Assert.Contains("A technical error occurred", page);
        Assert.Contains($"Redirect?orderId={orderId}", page);
        var (stored, notes) = await Shop.GetOrderAsync(fixture, orderId);
        Assert.Equal(PaymentStatus.Pending, stored.PaymentStatus);
        Assert.Contains(notes, n => n.Note.Contains("Montant PayPlug 50.00 EUR versus total NOP 60.00 EUR"));
    }

    /// <summary>Pays the cart on the hosted page (AfterPayment) and returns the order placed on the way back.</summary>
    private static async Task<int> PayAfterAsync(Browser browser, bool saveCard = false, string cardNumber = Visa)
    {
        // redirectUrl is the hosted page; answering it pays and follows the return, where the
        // order is placed.
        var start = await Shop.StartPaymentAsync(browser);
        await Shop.AnswerHostedPageAsync(browser, (string)start["redirectUrl"], cardNumber: cardNumber, saveCard: saveCard);
        return Shop.CompletedOrderId(browser);
    }

    /// <summary>Confirms the checkout (BeforePayment) with a method; returns the placed order, the url reached (the hosted page) and its page.</summary>
    private static async Task<(int OrderId, string Url, string Page)> PlaceOrderAsync(Browser browser, string method = "card")
    {
        var response = await browser.PostAsync("/checkout/confirm", ("isPayplugPayment", method));
        // Location! expects confirm to answer with a redirect carrying orderId=N, which is parsed
        // before the redirect is followed.
        var orderId = int.Parse(Regex.Match(response.Headers.Location!.ToString(), @"orderId=(\d+)").Groups[1].Value);
        // The redirect may end on the hosted page, or on the completed or error page when none is
        // needed, so both url and page are returned.
        var page = await browser.FollowAsync(response);
        return (orderId, browser.LastUrl.ToString(), page);
    }

    /// <summary>Starts a payment of the cart with <paramref name="method"/> and reads it at the stand-in.</summary>
    private static async Task<JObject> StartedPaymentAsync(Browser browser, string method)
    {
        var start = await Shop.StartPaymentAsync(browser, method);
        // The JSON answer is the failure message, so a refused start shows its reason.
        Assert.True(start["redirectUrl"] != null, start.ToString());
        return await Shop.PaymentAtPayPlugAsync(Shop.PaymentIdOf((string)start["redirectUrl"]));
    }

    /// <summary>
    /// Reads the default customer's saved card attribute in store 1; null when none is saved.
    /// </summary>
    private Task<string> SavedCardAsync() => fixture.WithServicesAsync(async s =>
        await s.GetRequiredService<IGenericAttributeService>().GetAttributeAsync<string>(
            await s.GetRequiredService<ICustomerService>().GetDefaultCustomerAsync(), PayPlugDefaults.SavedCardAttribute, 1));

    /// <summary>Gives the customer a copy of its billing address with <paramref name="phone"/>, or puts back <paramref name="billingId"/>; returns the previous id.</summary>
    private Task<int> SetBillingPhoneAsync(string phone, int? billingId) => fixture.WithServicesAsync(async s =>
    {
        var customers = s.GetRequiredService<ICustomerService>();
        var customer = await customers.GetDefaultCustomerAsync();
        // The old id is returned so the caller can restore it. The ! expects the customer to
        // already have a billing address.
        var previous = customer.BillingAddressId!.Value;
        if (billingId == null)
        {
            var addresses = s.GetRequiredService<IAddressService>();
            var address = await addresses.GetAddressByIdAsync(previous); // a copy, stored anew under a new id
            address.PhoneNumber = phone;
            await addresses.InsertAddressAsync(address);
            billingId = address.Id;
        }
        // When billingId is given, the branch above is skipped and the old address is simply put
        // back.
        customer.BillingAddressId = billingId;
        await customers.UpdateCustomerAsync(customer);
        return previous;
    });

    /// <summary>
    /// Checks at most 60 times, pausing 250 ms after each false answer, for about 15 seconds. It
    /// returns without throwing when time runs out, so the caller's next assertion reports the
    /// failure.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 60 && !await condition(); i++)
            await Task.Delay(250);
    }
}
