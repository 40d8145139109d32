using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PayPlugPayment;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace PayPlugPayment.Tests.Support;

/// <summary>
/// The steps a shopper, an admin and the PayPlug hosted page take, as plain HTTP requests.
/// Product ids of the host's seed: 1 shippable cup set (25.00), 2 recurring subscription (15.00), 3 downloadable guide (9.90).
/// </summary>
public static class Shop
{
    public const int CupSet = 1, Subscription = 2, Guide = 3;

    private static readonly HttpClient PayPlugClient = new();

    /// <summary>
    /// Saves the plugin's configuration page: a test key, AuthorizeAndCapture, AfterPayment, direct checkout, the card
    /// method; <paramref name="overrides"/> replace or add fields (several SelectedMethodIds: "card,oney_x3_with_fees").
    /// </summary>
    public static async Task<string> ConfigureAsync(Browser browser, params (string Name, string Value)[] overrides)
    {
        // PayPlug's notifications of earlier steps reach the webhook about 500 ms after their event, and a notification
        // of a payment made with a card records that card on the customer: let them land before a test sets up its store
        await Task.Delay(1000);
        var fields = new Dictionary<string, string>
        {
            ["UseSandbox"] = "true", ["TestApiKey"] = "sk_test_fixture", ["LiveApiKey"] = "",
            ["TransactModeId"] = "2", ["CreateOrderModeId"] = "2", ["PaymentFlowId"] = "1",
            ["UseIntegratedPayment"] = "false", ["SelectedMethodIds"] = "card", ["OneyExpectedDeliveryDays"] = "7",
            ["SkipPaymentInfo"] = "false", ["Force3ds"] = "false", ["AllowSaveCard"] = "false", ["Description"] = "",
            ["RedirectionTip"] = "", ["AdditionalFee"] = "0", ["AdditionalFeePercentage"] = "false",
            ["showDebugInfo"] = "false", ["SerialNumber"] = "", ["save"] = "save"
        };
        foreach (var (name, value) in overrides)
            fields[name] = value;

        var form = fields.SelectMany(f => f.Key == "SelectedMethodIds"
            ? f.Value.Split(',').Select(v => (f.Key, v))
            : new[] { (f.Key, f.Value) }).ToArray();
        return await browser.PostPageAsync("/Admin/PayPlugPaymentSettings/Configure", form);
    }

    /// <summary>Empties the cart and fills it with (product, quantity) pairs; none: the cup set × 2 (50.00).</summary>
    public static async Task RefillCartAsync(Browser browser, params (int ProductId, int Quantity)[] lines)
    {
        await browser.PostPageAsync("/cart/refill", lines
            .SelectMany(l => new[] { ("productId", l.ProductId.ToString()), ("quantity", l.Quantity.ToString()) }).ToArray());
    }

    /// <summary>Posts the payment form's pay button (AfterPayment) and returns the JSON answer.</summary>
    public static async Task<JObject> StartPaymentAsync(Browser browser, string method = "card", bool integrated = false, bool saveCard = false)
    {
        var response = await browser.PostAsync("/Plugins/PaymentPayPlugPayment/StartPayment",
            ("method", method), ("integrated", integrated ? "true" : "false"), ("saveCard", saveCard ? "true" : "false"));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Answers PayPlug's hosted page (action pay, refuse or cancel) and follows the redirects back to the store.</summary>
    public static Task<string> AnswerHostedPageAsync(Browser browser, string paymentUrl, string action = "pay",
        string cardNumber = "4242424242424242", bool saveCard = false)
    {
        var form = new List<(string, string)> { ("action", action), ("card_number", cardNumber) };
        if (saveCard)
            form.Add(("save_card", "true"));
        return browser.PostPageAsync(paymentUrl, form.ToArray());
    }

    /// <summary>The hosted page url of the payment that the store's page redirected to (its last url).</summary>
    public static string PaymentIdOf(string paymentUrl) => Regex.Match(paymentUrl, "pay_[A-Za-z0-9]+").Value;

    /// <summary>Reads an order, its notes included, from the store.</summary>
    public static Task<(Order Order, IList<OrderNote> Notes)> GetOrderAsync(StoreFixture fixture, int orderId) =>
        fixture.WithServicesAsync(async services =>
        {
            var orderService = services.GetRequiredService<IOrderService>();
            return (await orderService.GetOrderByIdAsync(orderId), await orderService.GetOrderNotesByOrderIdAsync(orderId));
        });

    /// <summary>The id of the order shown by a CheckoutCompleted url (…/checkout/completed/{id}).</summary>
    public static int CompletedOrderId(Browser browser) => int.Parse(browser.LastUrl.Segments.Last());

    /// <summary>Waits until the order satisfies <paramref name="condition"/> (PayPlug's notifications arrive in the background).</summary>
    public static async Task<Order> WaitForOrderAsync(StoreFixture fixture, int orderId, Func<Order, bool> condition)
    {
        var order = (await GetOrderAsync(fixture, orderId)).Order;
        for (var i = 0; i < 60 && !condition(order); i++)
        {
            await Task.Delay(250);
            order = (await GetOrderAsync(fixture, orderId)).Order;
        }

        return order;
    }

    /// <summary>Sends JSON to the PayPlug stand-in with the test key, as the merchant does from PayPlug's side.</summary>
    public static async Task<(HttpStatusCode Status, JObject Body)> PayPlugAsync(HttpMethod method, string url, object body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "sk_test_fixture");
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await PayPlugClient.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.StartsWith('{') ? JObject.Parse(text) : null);
    }

    /// <summary>The payment as the PayPlug stand-in keeps it.</summary>
    public static async Task<JObject> PaymentAtPayPlugAsync(string paymentId)
        => (await PayPlugAsync(HttpMethod.Get, $"{StoreFixture.ApiUrl}/v1/payments/{paymentId}")).Body;

    /// <summary>The plugin's settings stored for a store.</summary>
    public static Task<PayPlugPaymentSettings> SettingsAsync(StoreFixture fixture, int storeId = 0) =>
        fixture.WithServicesAsync(s => s.GetRequiredService<ISettingService>().LoadSettingAsync<PayPlugPaymentSettings>(storeId));
}
