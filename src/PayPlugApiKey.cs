namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents the shapes of PayPlug secret API keys
/// </summary>
public static class PayPlugApiKey
{
    /// <summary>
    /// The prefix of test keys
    /// </summary>
    public const string TestPrefix = "sk_test_";

    /// <summary>
    /// The prefix of live keys
    /// </summary>
    public const string LivePrefix = "sk_live_";
}
