// Stand-in for the PayPlug REST API (payments, refunds, saved cards), its hosted payment page and
// the endpoint its browser library pays through; everything is kept in memory.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PayPlugApiStandIn;

public static class App
{
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton<Store>();
        builder.Services.AddCors();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        app.UseCors();
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/v1"))
            {
                var auth = ctx.Request.Headers.Authorization.ToString();
                // Any key with a test or live prefix is accepted, whereas PayPlug rejects secret
                // keys that belong to no account.
                if (!auth.StartsWith("Bearer sk_test_") && !auth.StartsWith("Bearer sk_live_"))
                {
                    await Error(401, "The API key is missing or invalid.").ExecuteAsync(ctx);
                    return;
                }
                ctx.Items["live"] = auth.StartsWith("Bearer sk_live_");
            }
            await next();
        });

        app.MapPost("/v1/payments", CreatePayment); // also matches the plugin's "/v1/payments/"
        app.MapGet("/v1/payments/{id}", (string id, HttpContext ctx, Store store) =>
        {
            lock (store.Gate)
                return store.Find(id, Live(ctx)) is { } p ? Results.Json(p) : NotFound();
        });
        app.MapPatch("/v1/payments/{id}", PatchPayment);
        app.MapPost("/v1/payments/{id}/refunds", CreateRefund);
        app.MapGet("/v1/payments/{id}/refunds", ListRefunds);
        app.MapDelete("/v1/cards/{id}", (string id, HttpContext ctx, Store store) =>
        {
            lock (store.Gate)
            {
                if (!store.Cards.TryGetValue(id, out var card) || card.Live != Live(ctx))
                    return NotFound();
                store.Cards.Remove(id);
                return Results.NoContent();
            }
        });

        app.MapGet("/pay/{id}", HostedPage);
        app.MapPost("/pay/{id}", SubmitHostedPage);
        app.MapPost("/pay/{id}/integrated", PayIntegrated).RequireCors(c => c.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
        app.MapGet("/js/1.2/form.js", () => Results.Content(FormJs.Source, "application/javascript"));
        return app;
    }

    private static IResult CreatePayment(JsonObject body, HttpContext ctx, Store store)
    {
        var live = Live(ctx);
        var field = body["amount"] != null ? "amount" : "authorized_amount";
        if ((body["amount"] != null) == (body["authorized_amount"] != null))
            return Error(400, "Exactly one of amount and authorized_amount is required.", new JsonObject { ["amount"] = "Give either amount or authorized_amount." });
        if (body[field] is not JsonValue value || !value.TryGetValue<long>(out var cents) || cents < 30 || cents > 2000000)
            return Error(400, "The amount is invalid.", new JsonObject { [field] = "Must be an integer between 30 and 2000000 cents." });
        if (Str(body["currency"]) != "EUR")
            return Error(400, "The currency is invalid.", new JsonObject { ["currency"] = "Only EUR is accepted." });

        var method = Str(body["payment_method"]);
        if (method?.StartsWith("oney_") == true)
        {
            var details = new JsonObject();
            if (body["payment_context"]?["cart"] is not JsonArray { Count: > 0 })
                details["payment_context"] = "A cart with at least one item is required.";
            if (string.IsNullOrWhiteSpace(Str(body["billing"]?["mobile_phone_number"])))
                details["billing.mobile_phone_number"] = "A mobile phone number is required.";
            if (cents < 10000 || cents > 300000)
                details[field] = "Oney accepts amounts between 10000 and 300000 cents.";
            if (details.Count > 0)
                return Error(422, "The payment cannot be paid with Oney.", details);
        }

        lock (store.Gate)
        {
            SavedCard? card = null;
            if (method?.StartsWith("card_") == true && (!store.Cards.TryGetValue(method, out card) || card.Live != live))
                return Error(404, "The card does not exist.");

            var id = Store.NewId("pay");
            var p = new Payment
            {
                Id = id,
                IsLive = live,
                Amount = field == "amount" ? cents : null,
                CreatedAt = Store.Now,
                Is3ds = Flag(body["force_3ds"]),
                Description = Str(body["description"]),
                Metadata = body["metadata"]?.DeepClone(),
                Billing = body["billing"]?.DeepClone(),
                Shipping = body["shipping"]?.DeepClone(),
                HostedPayment = new HostedPayment(card == null ? $"{ctx.Request.Scheme}://{ctx.Request.Host}/pay/{id}" : null,
                    Str(body["hosted_payment"]?["return_url"]), Str(body["hosted_payment"]?["cancel_url"])),
                Notification = new NotificationInfo(Str(body["notification_url"]), null),
                Authorization = field == "authorized_amount" ? new Authorization(cents, null, null) : null,
                PaymentMethod = card == null ? method : null,
                SaveCard = Flag(body["save_card"]),
                AllowSaveCard = Flag(body["allow_save_card"]),
                Integration = Str(body["integration"]),
                PaymentContext = body["payment_context"]?.DeepClone(),
            };
            store.Payments[id] = p;
            if (card != null)
            {
                store.Charge(p, card);
                store.NotifyPayment(p);
            }
            return Results.Json(p, statusCode: 201);
        }
    }

    private static IResult PatchPayment(string id, JsonObject body, HttpContext ctx, Store store)
    {
        lock (store.Gate)
        {
            if (store.Find(id, Live(ctx)) is not { } p)
                return NotFound();

            if (Flag(body["captured"]))
            {
                if (p.IsPaid || p.Failure != null || p.Authorization?.AuthorizedAt == null)
                    return Error(400, "Only an authorized, unpaid payment can be captured.");
                p.IsPaid = true;
                p.PaidAt = Store.Now;
                p.Amount = p.Authorization.AuthorizedAmount;
            }
            else if (Flag(body["aborted"]))
            {
                if (p.IsPaid || p.Failure != null)
                    return Error(400, "A paid or failed payment cannot be aborted.");
                p.Failure = new Failure("aborted", "The payment was aborted.");
            }
            else
                return Error(400, "Give captured or aborted.");

            return Results.Json(p);
        }
    }

    private static IResult CreateRefund(string id, JsonObject? body, HttpContext ctx, Store store)
    {
        lock (store.Gate)
        {
            if (store.Find(id, Live(ctx)) is not { } p)
                return NotFound();
            if (!p.IsPaid)
                return Error(400, "Only a paid payment can be refunded.");

            var remaining = (p.Amount ?? 0) - p.AmountRefunded;
            var amount = remaining;
            if (body?["amount"] is { } node && (node is not JsonValue value || !value.TryGetValue(out amount)))
                amount = -1;
            if (amount < 10 || amount > remaining)
                return Error(400, "The refund amount is invalid.", new JsonObject { ["amount"] = $"Must be between 10 and {remaining} cents." });

            var refund = new Refund(Store.NewId("re"), "refund", p.Id, p.IsLive, amount, p.Currency, Store.Now, body?["metadata"]?.DeepClone());
            if (!store.Refunds.TryGetValue(p.Id, out var refunds))
                store.Refunds[p.Id] = refunds = new List<Refund>();
            refunds.Add(refund);
            p.AmountRefunded += amount;
            p.IsRefunded = p.AmountRefunded >= p.Amount;
            store.NotifyRefund(p, refund);
            return Results.Json(refund, statusCode: 201);
        }
    }

    private static IResult ListRefunds(string id, int? page, int? pagesize, HttpContext ctx, Store store)
    {
        lock (store.Gate)
        {
            if (store.Find(id, Live(ctx)) == null)
                return NotFound();

            var all = store.Refunds.GetValueOrDefault(id) ?? new List<Refund>();
            int number = page ?? 0, size = pagesize ?? 10;
            return Results.Json(new
            {
                @object = "list",
                page = number,
                per_page = size,
                has_more = all.Count > (number + 1) * size,
                data = all.Skip(number * size).Take(size).ToList()
            });
        }
    }

    private static IResult HostedPage(string id, Store store)
    {
        Payment? p;
        lock (store.Gate)
            store.Payments.TryGetValue(id, out p);
        if (p == null)
            return Results.NotFound();

        var amount = ((p.Authorization?.AuthorizedAmount ?? p.Amount ?? 0) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        var saveBox = p.AllowSaveCard ? """<p><label><input type="checkbox" name="save_card" value="true"> Save my card</label></p>""" : "";
        // The page asks only for a card number, prefilled with a test number, and adds Refuse and
        // Cancel buttons, whereas PayPlug's payment page also asks for the card's expiry date and
        // security code.
        return Results.Content($"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>PayPlug payment page (stand-in)</title></head>
            <body>
            <h1>Pay {amount} {p.Currency}</h1>
            <p>{WebUtility.HtmlEncode(p.Description)}</p>
            <form method="post" action="/pay/{id}">
            <p><label>Card number <input name="card_number" value="4242424242424242"></label></p>
            {saveBox}
            <button name="action" value="pay">Pay</button>
            <button name="action" value="refuse">Refuse</button>
            <button name="action" value="cancel">Cancel</button>
            </form>
            </body></html>
            """, "text/html; charset=utf-8");
    }

    private static async Task<IResult> SubmitHostedPage(string id, HttpRequest request, Store store)
    {
        var form = await request.ReadFormAsync();
        var action = form["action"].ToString();
        lock (store.Gate)
        {
            if (!store.Payments.TryGetValue(id, out var p))
                return Results.NotFound();
            if (action == "cancel")
                return Results.Redirect(p.HostedPayment.CancelUrl ?? p.HostedPayment.ReturnUrl ?? "/");
            if (!p.IsOpen || (action != "pay" && action != "refuse"))
                return Results.Text("This payment cannot be paid any more.", statusCode: 400);

            if (action == "pay")
                store.Pay(p, form["card_number"].ToString().Trim(), form["save_card"] == "true");
            else
                p.Failure = Store.Declined;
            store.NotifyPayment(p);
            return Results.Redirect(p.HostedPayment.ReturnUrl ?? "/");
        }
    }

    /// <summary>Called by form.js: the hosted page's pay, answered with the event the library hands to onCompleted.</summary>
    private static IResult PayIntegrated(string id, JsonObject body, Store store)
    {
        lock (store.Gate)
        {
            if (!store.Payments.TryGetValue(id, out var p) || !p.IsOpen)
                return Results.Json(new { token = id, error = new { name = "PaymentError", message = "This payment cannot be paid." } }, statusCode: 400);

            var paid = store.Pay(p, (Str(body["card_number"]) ?? "").Trim(), Flag(body["save_card"]));
            store.NotifyPayment(p);
            return Results.Json(new { token = id, error = paid ? null : new { name = "CardDeclined", message = p.Failure!.Message } });
        }
    }

    private static bool Live(HttpContext ctx) => (bool)ctx.Items["live"]!;

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool Flag(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static IResult NotFound() => Error(404, "The resource does not exist.");

    /// <summary>PayPlug's error body.</summary>
    private static IResult Error(int status, string message, JsonObject? details = null) =>
        Results.Json(new JsonObject
        {
            ["object"] = "error",
            ["message"] = message,
            ["id"] = Store.NewId("err"),
            ["details"] = details ?? new JsonObject()
        }, statusCode: status);
}
