// Stand-in for PayPlug's back end: the in-memory payments, refunds and saved cards, the card
// rules of its test numbers, and the notifications it posts to the merchant.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PayPlugApiStandIn;

public record HostedPayment(string? PaymentUrl, string? ReturnUrl, string? CancelUrl);
public record NotificationInfo(string? Url, int? ResponseCode);
public record Failure(string Code, string Message);
public record Card(string? Id, string Last4, string Brand, int ExpMonth, int ExpYear, string Country);
public record Authorization(long AuthorizedAmount, long? AuthorizedAt, long? ExpiresAt);
public record SavedCard(Card Card, string Number, bool Live);
public record Refund(string Id, string Object, string PaymentId, bool IsLive, long Amount, string Currency, long CreatedAt, JsonNode? Metadata);

public class Payment
{
    public string Id { get; set; } = "";
    public string Object { get; set; } = "payment";
    public bool IsLive { get; set; }
    public long? Amount { get; set; }
    public long AmountRefunded { get; set; }
    public string Currency { get; set; } = "EUR";
    public long CreatedAt { get; set; }
    public long? PaidAt { get; set; }
    public bool IsPaid { get; set; }
    public bool IsRefunded { get; set; }
    [JsonPropertyName("is_3ds")] public bool Is3ds { get; set; }
    public string? Description { get; set; }
    public JsonNode? Metadata { get; set; }
    public JsonNode? Billing { get; set; }
    public JsonNode? Shipping { get; set; }
    public HostedPayment HostedPayment { get; set; } = new(null, null, null);
    public NotificationInfo Notification { get; set; } = new(null, null);
    public Failure? Failure { get; set; }
    public Card? Card { get; set; }
    public Authorization? Authorization { get; set; }
    public string? PaymentMethod { get; set; }
    public bool SaveCard { get; set; }
    public bool AllowSaveCard { get; set; }
    public string? Integration { get; set; }
    public JsonNode? PaymentContext { get; set; }

    [JsonIgnore] public bool IsOpen => !IsPaid && Failure == null && Authorization?.AuthorizedAt == null;
}

public class Store
{
    public static readonly Failure Declined = new("card_declined", "The card was declined.");

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Every member below is read and changed under this lock.</summary>
    public object Gate { get; } = new();
    public Dictionary<string, Payment> Payments { get; } = new();
    public Dictionary<string, List<Refund>> Refunds { get; } = new();
    public Dictionary<string, SavedCard> Cards { get; } = new();

    public static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..22];

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public Payment? Find(string id, bool live) => Payments.TryGetValue(id, out var p) && p.IsLive == live ? p : null;

    /// <summary>Pays an open payment with a card number typed by the customer; a number ending in 0002 is declined.</summary>
    public bool Pay(Payment p, string number, bool ticked)
    {
        if (number.EndsWith("0002"))
        {
            p.Failure = Declined;
            return false;
        }

        var save = p.SaveCard || (p.AllowSaveCard && ticked);
        var brand = number.StartsWith('4') ? "Visa" : number.StartsWith('5') ? "Mastercard" : "CB";
        var now = DateTime.UtcNow;
        p.Card = new Card(save ? NewId("card") : null, number.Length >= 4 ? number[^4..] : number, brand, now.Month, now.Year + 1, "FR");
        if (p.Card.Id != null)
            Cards[p.Card.Id] = new SavedCard(p.Card, number, p.IsLive);
        Settle(p);
        return true;
    }

    /// <summary>Charges a saved card at once; a card saved from a number ending in 0341 is declined.</summary>
    public void Charge(Payment p, SavedCard card)
    {
        if (card.Number.EndsWith("0341"))
        {
            p.Failure = Declined;
            return;
        }

        p.Card = card.Card;
        Settle(p);
    }

    /// <summary>Marks the payment paid, or authorized for 7 days when it was created with authorized_amount.</summary>
    private static void Settle(Payment p)
    {
        var now = Now;
        if (p.Authorization != null)
            p.Authorization = p.Authorization with { AuthorizedAt = now, ExpiresAt = now + 7 * 86400 };
        else
        {
            p.IsPaid = true;
            p.PaidAt = now;
        }
    }

    public void NotifyPayment(Payment p) =>
        Notify(p.Notification.Url, new JsonObject { ["id"] = p.Id, ["object"] = "payment", ["is_live"] = p.IsLive });

    public void NotifyRefund(Payment p, Refund r) =>
        Notify(p.Notification.Url, new JsonObject { ["id"] = r.Id, ["object"] = "refund", ["payment_id"] = p.Id, ["is_live"] = p.IsLive });

    /// <summary>Posts the body about 500 ms later in the background, so the customer's return usually arrives first; errors are ignored.</summary>
    private void Notify(string? url, JsonObject body)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500);
                using var response = await _http.PostAsync(url, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            }
            catch
            {
                // The merchant's site may be down; PayPlug does not fail the payment for that.
            }
        });
    }
}
