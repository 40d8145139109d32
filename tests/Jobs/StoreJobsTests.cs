/*
 * Walks the PayPlug plugin through installation and update, the configuration page with a store
 * override, the debug log, the licence trial, and the checkout forms and hosted page payments in
 * both order modes. Requests go through a Browser session acting as admin and customer. Results
 * are read back through services the fixture resolves: settings, resources, customers and orders.
 * The tests share one shop. Changes to the plugin's installation, a store override, a localized
 * tip, the trial start or the billing address are undone in finally blocks, so a failing assertion
 * does not leave them for later tests.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PayPlugPayment;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using PayPlugPayment.Tests.Support;
using Xunit;

namespace PayPlugPayment.Tests.Jobs;

/// <summary>Jobs 1 to 10 of the plan: install, configuration, debug log, licence, checkout and the hosted page payments.</summary>
[Collection(StoreCollection.Name)]
public class StoreJobsTests(StoreFixture fixture)
{
    /// <summary>
    /// The refusal text is what the licence server answers to a serial number or a trial extension.
    /// </summary>
    private const string Configure = "/Admin/PayPlugPaymentSettings/Configure", PaymentInfo = "/checkout/paymentinfo",
        StartPayment = "/Plugins/PaymentPayPlugPayment/StartPayment", Refused = "Licence refused by the licence server stand-in.";

    private Task<PayPlugPaymentSettings> SettingsAsync(int storeId = 0) => Shop.SettingsAsync(fixture, storeId);

    /// <summary>
    /// GetSettingByKeyAsync returns default when the key is missing, so a removed string setting
    /// reads null. storeId 0 reads the all-stores value.
    /// </summary>
    private Task<T> SettingAsync<T>(string key, int storeId = 0) =>
        fixture.WithServicesAsync(s => s.GetRequiredService<ISettingService>().GetSettingByKeyAsync<T>(key, default, storeId));

    /// <summary>A resource of the seeded English language (id 1); empty when missing.</summary>
    private Task<string> ResourceAsync(string key) =>
        fixture.WithServicesAsync(s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(key, 1, false, "", true));

    /// <summary>
    /// Writes at the all-stores scope; used here to move the trial start.
    /// </summary>
    private Task SetSettingAsync(string key, string value) =>
        fixture.WithServicesAsync(s => s.GetRequiredService<ISettingService>().SetSettingAsync(key, value));

    private Task<(Order Order, IList<OrderNote> Notes)> OrderAsync(int orderId) => Shop.GetOrderAsync(fixture, orderId);

    /// <summary>The order of the checkout completed page the browser reached is paid by that PayPlug payment.</summary>
    private async Task AssertCompletedAndPaidAsync(Browser browser, string paymentId)
    {
        // The completed page's path carries the order id. The order must be Paid, with this
        // payment as its CaptureTransactionId.
        Assert.StartsWith("/checkout/completed/", browser.LastUrl.AbsolutePath);
        var order = (await OrderAsync(Shop.CompletedOrderId(browser))).Order;
        Assert.Equal((PaymentStatus.Paid, paymentId), (order.PaymentStatus, order.CaptureTransactionId));
    }

    /// <summary>
    /// Groups[1].Value is empty when the page has no retry link for this order, which Job10 checks
    /// with NotEmpty.
    /// </summary>
    private static string RetryLink(string page, int orderId) =>
        Regex.Match(page, $@"href=""([^""]*/Plugins/PaymentPayPlugPayment/Redirect\?orderId={orderId})""").Groups[1].Value;

    [Fact]
    public async Task Job1_install_update_and_uninstall_manage_settings_resources_and_activation()
    {
        using var browser = new Browser();
        // A core resource is deleted and a plugin resource edited before the update. This shows
        // the update adds missing resources back but keeps the admin's text.
        await fixture.WithServicesAsync(s => s.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync("EmptyCart"));
        await fixture.WithServicesAsync(s => s.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
            new Dictionary<string, string> { ["PayPlugPayment.PaymentMethodDescription"] = "Edited by the admin" }));
        await browser.PostPageAsync("/admin/plugins/update");
        Assert.Equal("Your shopping cart is empty.", await ResourceAsync("EmptyCart"));
        Assert.Equal("Edited by the admin", await ResourceAsync("PayPlugPayment.PaymentMethodDescription"));

        // Uninstall runs inside try so that finally reinstalls the plugin even if an assertion
        // fails; later tests need it installed.
        try
        {
            var page = await browser.PostPageAsync("/admin/plugins/uninstall");
            Assert.Contains("id=\"plugin-paymentactive\">False<", page);
            Assert.Contains("id=\"plugin-widgetactive\">False<", page);
            // Uninstall removes the plugin's settings and its resources.
            Assert.Null(await SettingAsync<string>("payplugpaymentsettings.description"));
            Assert.Equal("", await ResourceAsync("PayPlugPayment.PaymentMethodDescription"));
        }
        finally
        {
            var page = await browser.PostPageAsync("/admin/plugins/install");
            Assert.Contains("id=\"plugin-paymentactive\">True<", page);
            Assert.Contains("id=\"plugin-widgetactive\">True<", page);
        }

        // After the reinstall, the settings and description hold their install defaults again,
        // whatever earlier tests configured.
        var settings = await SettingsAsync();
        Assert.Equal((true, TransactMode.AuthorizeAndCapture, CreateOrderMode.AfterPayment, PaymentFlow.DirectCheckout, 7),
            (settings.UseSandbox, settings.TransactMode, settings.CreateOrderMode, settings.PaymentFlow, settings.OneyExpectedDeliveryDays));
        Assert.Equal("Pay by card or another method through PayPlug", await ResourceAsync("PayPlugPayment.PaymentMethodDescription"));
    }

    [Fact]
    public async Task Job2_configuration_page_saves_and_shows_every_setting_and_a_store_override()
    {
        using var browser = new Browser();
        // TransactModeId 1 maps to Authorize and CreateOrderModeId 1 to BeforePayment.
        // SelectedMethodIds is stored unchanged as EnabledMethods.
        await Shop.ConfigureAsync(browser, ("UseSandbox", "false"), ("TestApiKey", "sk_test_job2"), ("LiveApiKey", "sk_live_job2"),
            ("TransactModeId", "1"), ("CreateOrderModeId", "1"), ("UseIntegratedPayment", "true"), ("SelectedMethodIds", "card,bancontact"),
            ("OneyExpectedDeliveryDays", "12"), ("SkipPaymentInfo", "true"), ("Force3ds", "true"), ("AllowSaveCard", "true"),
            ("Description", "Order {AMOUNT} at the stand-in"), ("RedirectionTip", "Tip two"), ("AdditionalFee", "1.5"),
            ("AdditionalFeePercentage", "true"), ("showDebugInfo", "true"));

        var s = await SettingsAsync();
        Assert.Equal((false, "sk_test_job2", "sk_live_job2", TransactMode.Authorize, CreateOrderMode.BeforePayment, PaymentFlow.DirectCheckout),
            (s.UseSandbox, s.TestApiKey, s.LiveApiKey, s.TransactMode, s.CreateOrderMode, s.PaymentFlow));
        Assert.Equal((true, "card,bancontact", 12, true, true, true), (s.UseIntegratedPayment, s.EnabledMethods, s.OneyExpectedDeliveryDays,
            s.SkipPaymentInfo, s.Force3ds, s.AllowSaveCard));
        Assert.Equal(("Order {AMOUNT} at the stand-in", "Tip two", 1.5m, true, true),
            (s.Description, s.RedirectionTip, s.AdditionalFee, s.AdditionalFeePercentage, s.showDebugInfo));
        // The configure link is taken from the plugin list, so the admin's way to the page is
        // covered too.
        var link = Regex.Match(await browser.GetPageAsync("/admin/plugins"), "id=\"plugin-configure\" href=\"([^\"]+)\"").Groups[1].Value;
        var page = await browser.GetPageAsync(link);
        Assert.Contains("value=\"sk_live_job2\"", page);
        Assert.Contains("value=\"Order {AMOUNT} at the stand-in\"", page);
        Assert.Contains("value=\"bancontact\" checked=\"checked\"", page);
        Assert.Contains("<small>Offer Bancontact at checkout</small>", page);

        // In store 1 scope, only fields posted with their _OverrideForStore flag get a store 1
        // value; the all-stores value stays as it was.
        await browser.GetPageAsync("/admin/storescope?storeId=1");
        try
        {
            Assert.Contains("Settings of store 1", await Shop.ConfigureAsync(browser, ("Description", "Store one"), ("Description_OverrideForStore", "true")));
            Assert.Equal("Store one", await SettingAsync<string>("payplugpaymentsettings.description", 1));
            Assert.Equal("Order {AMOUNT} at the stand-in", await SettingAsync<string>("payplugpaymentsettings.description"));
        }
        finally
        {
            // Saving in store 1 scope without the override flag removes the store 1 value, as the
            // last assert checks; the scope then goes back to all stores.
            await Shop.ConfigureAsync(browser);
            await browser.GetPageAsync("/admin/storescope?storeId=0");
        }
        Assert.Null(await SettingAsync<string>("payplugpaymentsettings.description", 1));
    }

    [Fact]
    public async Task Job2_configuration_saves_the_localized_redirection_tip_and_warns_about_keys_and_capture_later()
    {
        using var browser = new Browser();
        try
        {
            // Locales[0] carries the tip for language 1. It is rendered unescaped, so its HTML is
            // matched as is.
            await Shop.ConfigureAsync(browser, ("Locales[0].LanguageId", "1"), ("Locales[0].RedirectionTip", "<p id=\"tip\">Localized tip</p>"));
            await Shop.RefillCartAsync(browser);
            Assert.Contains("<p id=\"tip\">Localized tip</p>", await browser.GetPageAsync(PaymentInfo));
        }
        finally
        {
            // An empty localized tip clears it, so the form later shows no tip paragraph.
            await Shop.ConfigureAsync(browser, ("Locales[0].LanguageId", "1"), ("Locales[0].RedirectionTip", ""));
        }

        // A pk_ test key and TransactModeId 3 each produce a warning on the configuration page.
        var page = await Shop.ConfigureAsync(browser, ("TestApiKey", "pk_wrong"), ("TransactModeId", "3"));
        Assert.Contains("The test secret key must start with sk_test_.", page);
        Assert.Contains("Capture later is not supported: payments are captured at once.", page);
        Assert.DoesNotContain("<p id=\"tip\">", await browser.GetPageAsync(PaymentInfo));
    }

    [Fact]
    public async Task Job3_debug_log_is_written_by_a_payment_step_downloaded_and_cleared()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("showDebugInfo", "true"));
        // The log starts empty, so the pay= line found later comes from this payment start.
        await browser.GetAsync("/Admin/PayPlugPaymentSettings/ClearLogFile");
        await Shop.RefillCartAsync(browser);
        var paymentId = Shop.PaymentIdOf((string)(await Shop.StartPaymentAsync(browser))["redirectUrl"]);

        var download = await browser.GetAsync("/Admin/PayPlugPaymentSettings/GetLogFile");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal("Payments.PayPlugPayment.log", download.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains($"pay={paymentId}", await download.Content.ReadAsStringAsync());

        await browser.GetAsync("/Admin/PayPlugPaymentSettings/ClearLogFile");
        // Once cleared there is no log file, and GetLogFile redirects instead of sending one.
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/Admin/PayPlugPaymentSettings/GetLogFile")).StatusCode);
        await Shop.ConfigureAsync(browser);
    }

    [Fact]
    public async Task Job4_licence_trial_is_shown_registration_is_refused_and_an_expired_trial_hides_the_form()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        var page = await browser.GetPageAsync(Configure);
        var trialStart = await SettingAsync<string>(TestDataPlugin.TrialStartSettingKey);
        // The trial lasts 30 days from the stored start. RoundtripKind keeps the start in UTC, as
        // it was written with the o format, so the computed end matches the one shown.
        var trialEnd = DateTime.Parse(trialStart, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).AddDays(30);
        Assert.Contains("id=\"licence-status\">Trial<", page);
        Assert.Contains($"id=\"licence-store-url\">{StoreFixture.HostUrl}/<", page);
        Assert.Contains($"id=\"licence-trial-end\">{trialEnd:yyyy-MM-dd}<", page);

        // The licence server refuses both the serial number and the extension, and its text
        // appears in the error notification.
        Assert.Matches($@"notification-error"">\s*{Refused}", await Shop.ConfigureAsync(browser, ("SerialNumber", "SN-0001")));
        Assert.Matches($@"notification-error"">\s*{Refused}", await browser.GetPageAsync("/Admin/PayPlugPaymentSettings/ExtendTrial"));
        Assert.Contains("Payments.PayPlugPayment: Trial version: the trial period ends on", await browser.GetPageAsync("/admin/systemwarnings"));

        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        // A start 31 days back puts today past the 30-day trial, which disables the form. finally
        // restores the real start.
        await SetSettingAsync(TestDataPlugin.TrialStartSettingKey, DateTime.UtcNow.AddDays(-31).ToString("o", CultureInfo.InvariantCulture));
        try
        {
            var form = await browser.GetPageAsync(PaymentInfo);
            Assert.Contains("The trial period has expired: the PayPlug payment form is disabled", form);
            Assert.DoesNotContain("payplug-payment-info", form);
        }
        finally
        {
            await SetSettingAsync(TestDataPlugin.TrialStartSettingKey, trialStart);
        }
        Assert.Contains("payplug-payment-info", await browser.GetPageAsync(PaymentInfo));
    }

    [Fact]
    public async Task Job5_checkout_shows_the_description_and_fee_and_hides_the_method_outside_the_amount_bounds()
    {
        using var browser = new Browser();
        // Without the percentage flag, 2.5 is a fixed fee of 2.50.
        await Shop.ConfigureAsync(browser, ("AdditionalFee", "2.5"));
        await Shop.RefillCartAsync(browser);
        var page = await browser.GetPageAsync("/checkout");
        Assert.Contains("id=\"payment-method-description\">Pay by card or another method through PayPlug<", page);
        Assert.Contains("id=\"payment-method-fee\">2.50<", page);

        // With the percentage flag the fee is a share of the cart: 10 percent of 50.00 is 5.00.
        await Shop.ConfigureAsync(browser, ("AdditionalFee", "10"), ("AdditionalFeePercentage", "true"));
        Assert.Contains("id=\"payment-method-fee\">5.00<", await browser.GetPageAsync("/checkout"));

        // 1000 cup sets push the total outside the amounts the method accepts, so checkout hides
        // PayPlug. The default cart is refilled afterwards.
        await Shop.RefillCartAsync(browser, (Shop.CupSet, 1000));
        Assert.Contains("id=\"payment-method-hidden\"", await browser.GetPageAsync("/checkout"));
        await Shop.RefillCartAsync(browser);
    }

    [Fact]
    public async Task Job6_payment_form_warns_then_lists_the_enabled_methods_with_oney_only_when_eligible()
    {
        using var browser = new Browser();
        // Without a test secret key, in the default sandbox mode, the form only warns that the
        // method is not configured.
        await Shop.ConfigureAsync(browser, ("TestApiKey", ""));
        await Shop.RefillCartAsync(browser);
        Assert.Contains("The PayPlug payment method is not configured.", await browser.GetPageAsync(PaymentInfo));

        await Shop.ConfigureAsync(browser, ("SelectedMethodIds", "card,bancontact,oney_x3_with_fees"));
        // Product 999 leaves the cart empty, which the form reports.
        await Shop.RefillCartAsync(browser, (999, 1));
        Assert.Contains("Your shopping cart is empty.", await browser.GetPageAsync(PaymentInfo));

        await Shop.RefillCartAsync(browser);
        // Removing the billing address makes the form ask for one. finally gives the old id back.
        var billingId = await SetBillingAddressAsync(null);
        try
        {
            Assert.Contains("Please enter a billing address.", await browser.GetPageAsync(PaymentInfo));
        }
        finally
        {
            await SetBillingAddressAsync(billingId);
        }

        var page = await browser.GetPageAsync(PaymentInfo);
        Assert.Contains("Choose a payment method, then confirm to pay securely with PayPlug.", page);
        Assert.Contains("name=\"isPayplugPayment\" value=\"card\"", page);
        Assert.Contains("name=\"isPayplugPayment\" value=\"bancontact\"", page);
        // Oney is enabled but the default cart is not eligible; four cup sets make it appear.
        Assert.DoesNotContain("value=\"oney_x3_with_fees\"", page);

        await Shop.RefillCartAsync(browser, (Shop.CupSet, 4));
        Assert.Contains("name=\"isPayplugPayment\" value=\"oney_x3_with_fees\"", await browser.GetPageAsync(PaymentInfo));
    }

    /// <summary>Sets the customer's billing address id; returns the previous one.</summary>
    private Task<int?> SetBillingAddressAsync(int? billingAddressId) => fixture.WithServicesAsync(async s =>
    {
        var customers = s.GetRequiredService<ICustomerService>();
        var customer = await customers.GetDefaultCustomerAsync();
        var previous = customer.BillingAddressId;
        customer.BillingAddressId = billingAddressId;
        await customers.UpdateCustomerAsync(customer);
        return previous;
    });

    [Fact]
    public async Task Job7_checkout_loads_the_browser_library_only_with_the_integrated_form()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("UseIntegratedPayment", "true"));
        await Shop.RefillCartAsync(browser);
        // Only the integrated form loads PayPlug's browser library.
        Assert.Contains($"<script src=\"{StoreFixture.ApiUrl}/js/1.2/form.js\"></script>", await browser.GetPageAsync(PaymentInfo));

        await Shop.ConfigureAsync(browser);
        Assert.DoesNotContain("/js/1.2/form.js", await browser.GetPageAsync(PaymentInfo));
    }

    [Fact]
    public async Task Job8_BeforePayment_order_is_paid_on_a_new_hosted_page_after_a_refused_try()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser, ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        var confirm = await browser.PostAsync("/checkout/confirm", ("isPayplugPayment", "card"));
        // Confirming places the order first and redirects to the plugin's Redirect action, which
        // then sends the browser to a hosted page.
        var redirect = Regex.Match(confirm.Headers.Location?.ToString() ?? "", @"/Plugins/PaymentPayPlugPayment/Redirect\?orderId=(\d+)$");
        Assert.True(redirect.Success, $"confirm redirected to {confirm.Headers.Location}");
        var orderId = int.Parse(redirect.Groups[1].Value);

        await browser.FollowAsync(confirm);
        var first = browser.LastUrl.ToString();
        Assert.StartsWith($"{StoreFixture.ApiUrl}/pay/pay_", first);
        // "refuse" answers the hosted page with a refusal. The order stays Pending, and the error
        // page holds the retry link.
        var error = await Shop.AnswerHostedPageAsync(browser, first, "refuse");
        Assert.Equal(PaymentStatus.Pending, (await OrderAsync(orderId)).Order.PaymentStatus);

        // The retry makes a second payment for the same order. Paying it completes that order,
        // captured by the second payment.
        await browser.GetPageAsync(RetryLink(error, orderId));
        var second = browser.LastUrl.ToString();
        Assert.StartsWith($"{StoreFixture.ApiUrl}/pay/pay_", second);
        Assert.NotEqual(first, second);
        await Shop.AnswerHostedPageAsync(browser, second);
        Assert.Equal(orderId, Shop.CompletedOrderId(browser));
        await AssertCompletedAndPaidAsync(browser, Shop.PaymentIdOf(second));
    }

    [Fact]
    public async Task Job9_AfterPayment_StartPayment_as_page_ajax_and_integrated_places_the_paid_order_on_return()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        // Requested as a page, StartPayment redirects straight to the hosted page.
        await browser.GetPageAsync(StartPayment);
        var hosted = browser.LastUrl.ToString();
        Assert.StartsWith($"{StoreFixture.ApiUrl}/pay/pay_", hosted);
        await Shop.AnswerHostedPageAsync(browser, hosted);
        await AssertCompletedAndPaidAsync(browser, Shop.PaymentIdOf(hosted));

        await Shop.RefillCartAsync(browser);
        // Called as ajax, StartPayment answers JSON with the hosted url in redirectUrl.
        hosted = (string)(await Shop.StartPaymentAsync(browser))["redirectUrl"];
        Assert.StartsWith($"{StoreFixture.ApiUrl}/pay/pay_", hosted);
        await Shop.AnswerHostedPageAsync(browser, hosted);
        await AssertCompletedAndPaidAsync(browser, Shop.PaymentIdOf(hosted));

        await Shop.ConfigureAsync(browser, ("UseIntegratedPayment", "true"));
        await Shop.RefillCartAsync(browser);
        // The integrated start returns the payment id and the shop's return url. The card is paid
        // directly at PayPlug's integrated endpoint, then the return url is opened as the browser
        // would.
        var started = await Shop.StartPaymentAsync(browser, integrated: true);
        var paymentId = (string)started["paymentId"];
        using (var http = new HttpClient())
        {
            var paid = await http.PostAsync($"{StoreFixture.ApiUrl}/pay/{paymentId}/integrated",
                new StringContent("{\"card_number\":\"4242424242424242\"}", Encoding.UTF8, "application/json"));
            // error must be present and JSON null; a missing key gives a null Type, which does not
            // equal JTokenType.Null.
            Assert.Equal(JTokenType.Null, JObject.Parse(await paid.Content.ReadAsStringAsync())["error"]?.Type);
        }
        await browser.GetPageAsync((string)started["returnUrl"]);
        await AssertCompletedAndPaidAsync(browser, paymentId);
    }

    [Fact]
    public async Task Job9_confirming_an_AfterPayment_checkout_without_its_payment_is_refused()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        // Confirming in AfterPayment mode without a started payment is refused with a warning.
        var page = await browser.PostPageAsync("/checkout/confirm", ("isPayplugPayment", "card"));
        Assert.Contains("The payment session has expired. Please try again.", page);
        Assert.Contains("id=\"warnings\"", page);
    }

    [Fact]
    public async Task Job10_cancel_on_the_hosted_page_aborts_the_payment_or_notes_the_order_with_a_retry_link()
    {
        using var browser = new Browser();
        await Shop.ConfigureAsync(browser);
        await Shop.RefillCartAsync(browser);
        await browser.GetPageAsync(StartPayment);
        var hosted = browser.LastUrl.ToString();
        // With no order yet, cancel aborts the payment at PayPlug and sends the customer home with
        // a warning.
        var home = await Shop.AnswerHostedPageAsync(browser, hosted, "cancel");
        Assert.Equal("/", browser.LastUrl.AbsolutePath);
        Assert.Matches(@"notification-warning"">\s*The payment was cancelled.", home);
        Assert.Equal("aborted", (string)(await Shop.PaymentAtPayPlugAsync(Shop.PaymentIdOf(hosted))).SelectToken("failure.code"));

        await Shop.ConfigureAsync(browser, ("CreateOrderModeId", "1"));
        await Shop.RefillCartAsync(browser);
        // In BeforePayment mode the order exists. Cancel leaves it Pending, with a note naming the
        // payment and an error page with a retry link.
        await browser.PostPageAsync("/checkout/confirm", ("isPayplugPayment", "card"));
        hosted = browser.LastUrl.ToString();
        var error = await Shop.AnswerHostedPageAsync(browser, hosted, "cancel");
        var orderId = int.Parse(Regex.Match(error, @"Redirect\?orderId=(\d+)").Groups[1].Value);
        Assert.Contains("The payment was cancelled.", error);
        Assert.NotEmpty(RetryLink(error, orderId));
        var (order, notes) = await OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Contains(notes, n => n.Note.StartsWith($"PayPlug payment {Shop.PaymentIdOf(hosted)} cancelled or closed"));
    }
}
