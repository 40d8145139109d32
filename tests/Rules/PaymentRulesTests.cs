/*
 * Checks the plugin's pure rules without a host. Payment JSON shapes are deserialized with
 * Newtonsoft and mapped to a status, metadata and method. Phones and languages are normalized by
 * the locale helper. PayPlugException flattens error details and composes its message.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayPlugPayment.Helpers;
using MelveVo.Plugin.Payments.PayPlugPayment.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Payment = MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugPayment;

namespace PayPlugPayment.Tests.Rules;

public class PaymentRulesTests
{
    /// <summary>
    /// Deserializes with the model's own JSON mapping, so the snake_case keys below fill the
    /// payment's properties.
    /// </summary>
    private static Payment Parse(string json) => JsonConvert.DeserializeObject<Payment>(json);

    [Fact]
    public void FromPayment_maps_every_payment_state()
    {
        // is_paid outranks a failure code. A failure code is matched case-insensitively: timeout
        // gives Expired and aborted gives Canceled. Any other failure gives Failed, even when an
        // authorization time is set.
        Assert.Equal(PayPlugPaymentStatus.Paid, PayPlugPaymentStatus.FromPayment(Parse("""{"is_paid":true,"failure":{"code":"aborted"}}""")));
        Assert.Equal(PayPlugPaymentStatus.Expired, PayPlugPaymentStatus.FromPayment(Parse("""{"failure":{"code":"timeout"}}""")));
        Assert.Equal(PayPlugPaymentStatus.Canceled, PayPlugPaymentStatus.FromPayment(Parse("""{"failure":{"code":"ABORTED"}}""")));
        Assert.Equal(PayPlugPaymentStatus.Failed, PayPlugPaymentStatus.FromPayment(Parse("""{"failure":{"code":"card_declined"},"authorization":{"authorized_at":5}}""")));
        // An authorization counts only when authorized_at is non-zero; 0 leaves the payment Open.
        Assert.Equal(PayPlugPaymentStatus.Authorized, PayPlugPaymentStatus.FromPayment(Parse("""{"authorization":{"authorized_amount":100,"authorized_at":5}}""")));
        Assert.Equal(PayPlugPaymentStatus.Open, PayPlugPaymentStatus.FromPayment(Parse("""{"authorization":{"authorized_amount":100,"authorized_at":0}}""")));
        Assert.Equal(PayPlugPaymentStatus.Pending, PayPlugPaymentStatus.FromPayment(Parse("""{"payment_method":{"type":"oney_x3_with_fees","is_pending":true}}""")));
        Assert.Equal(PayPlugPaymentStatus.Open, PayPlugPaymentStatus.FromPayment(Parse("""{"is_paid":false}""")));
        // A null payment is treated as Open, and Open is the one state IsStarted rejects here.
        Assert.Equal(PayPlugPaymentStatus.Open, PayPlugPaymentStatus.FromPayment(null));
        Assert.True(PayPlugPaymentStatus.IsStarted(PayPlugPaymentStatus.Pending));
        Assert.False(PayPlugPaymentStatus.IsStarted(PayPlugPaymentStatus.Open));
    }

    [Fact]
    public void Payment_reads_metadata_as_object_or_json_string_and_its_method()
    {
        // Object metadata values come back as strings: 42 becomes "42" and a JSON null becomes
        // null. A payment_method given as a plain string is read as the method type.
        var asObject = Parse("""{"metadata":{"melvevo_nop_order_guid":"abc","n":42,"x":null},"payment_method":"bancontact"}""");
        Assert.Equal("abc", asObject.GetMetadata("melvevo_nop_order_guid"));
        Assert.Equal("42", asObject.GetMetadata("n"));
        Assert.Null(asObject.GetMetadata("x"));
        // GetMetadataObject returns the stored Metadata instance itself rather than a copy.
        Assert.Same(asObject.Metadata, asObject.GetMetadataObject());
        Assert.Equal("bancontact", asObject.PaymentMethodType);
        Assert.False(asObject.IsPending);

        // Metadata sent as a JSON string is parsed. A non-string type gives a null
        // PaymentMethodType, and is_pending counts only as a JSON boolean, so the string "true"
        // reads as false.
        var asString = Parse("""{"metadata":"{\"melvevo_nop_mode\":\"AfterPayment\"}","payment_method":{"type":5,"is_pending":"true"}}""");
        Assert.Equal("AfterPayment", asString.GetMetadata("melvevo_nop_mode"));
        Assert.Null(asString.PaymentMethodType);
        Assert.False(asString.IsPending);

        // Metadata that is unparsable text, or an array, gives null instead of throwing.
        Assert.Null(Parse("""{"metadata":"not json"}""").GetMetadataObject());
        Assert.Null(Parse("""{"metadata":[1]}""").GetMetadata("a"));
    }

    [Fact]
    public void LocaleHelper_normalizes_phones_detects_mobiles_and_maps_languages()
    {
        // A leading 0 is replaced by the country code (33 for FR, 39 for IT). The 0033 prefix, a
        // bare 33 and separators are all accepted. An unknown country or a number too short to use
        // gives null.
        Assert.Equal("+33612345678", PayPlugLocaleHelper.NormalizePhone("06 12 34 56 78", "FR"));
        Assert.Equal("+33612345678", PayPlugLocaleHelper.NormalizePhone("0033 6-12.34.56.78", null));
        Assert.Equal("+33612345678", PayPlugLocaleHelper.NormalizePhone("33612345678", "fr"));
        Assert.Equal("+39612345678", PayPlugLocaleHelper.NormalizePhone("0612345678", "IT"));
        Assert.Null(PayPlugLocaleHelper.NormalizePhone("0612345678", "XX"));
        Assert.Null(PayPlugLocaleHelper.NormalizePhone("12", "FR"));

        // Mobile detection answers true or false for French +336/+337-style numbers. It gives null
        // when it cannot tell, as with an Italian number or one without +.
        Assert.True(PayPlugLocaleHelper.IsMobile("+33712345678"));
        Assert.False(PayPlugLocaleHelper.IsMobile("+33112345678"));
        Assert.Null(PayPlugLocaleHelper.IsMobile("+390612345678"));
        Assert.Null(PayPlugLocaleHelper.IsMobile("0612345678"));

        // Input is trimmed and lowercased and either - or _ splits off the region. French maps to
        // null.
        Assert.Equal("it", PayPlugLocaleHelper.MapLanguage("it-IT"));
        Assert.Equal("de", PayPlugLocaleHelper.MapLanguage(" DE_ch "));
        Assert.Null(PayPlugLocaleHelper.MapLanguage("fr-FR"));
    }

    [Fact]
    public void Exception_flattens_detail_fields_and_composes_its_message()
    {
        // Detail objects are flattened into dotted paths. Arrays of strings stay leaves
        // (billing.country), while arrays of objects add no index (cart.price).
        var details = JToken.Parse("""{"billing":{"email":"invalid","country":["bad"]},"cart":[{"price":"missing"}],"amount":"too low"}""");
        var ex = new PayPlugException(400, "Invalid request", "err_1", details, "{}");

        Assert.Equal(new[] { "billing.email", "billing.country", "cart.price", "amount" }, ex.GetDetailFields());
        // HasDetailFor matches whole path segments, ignoring case: billing and CART.PRICE match,
        // but the partial segment bill does not.
        Assert.True(ex.HasDetailFor("billing"));
        Assert.True(ex.HasDetailFor("CART.PRICE"));
        Assert.False(ex.HasDetailFor("bill"));
        Assert.StartsWith("Invalid request (billing=", ex.Message);
        Assert.True(ex.IsBadRequest);

        Assert.Equal("PayPlug API error 404)", new PayPlugException(404, " ", null, null, null).Message);
        // A detail that is a single string is appended to the message in parentheses.
        Assert.Equal("Denied (only this)", new PayPlugException(403, "Denied", null, JValue.CreateString("only this"), null).Message);
    }
}
