namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents the plugin identity used by logs, views and descriptors
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// The plugin system name (as in plugin.json)
    /// </summary>
    public const string SystemName = "Payments.PayPlugPayment";

    /// <summary>
    /// The plugin folder in the host
    /// </summary>
    public const string Folder = "~/Plugins/" + SystemName + "/";

    /// <summary>
    /// The plugin release version
    /// </summary>
    public const string ReleaseVersion = "1.00";

    /// <summary>
    /// Prefixes a message with the plugin system name
    /// </summary>
    public static string Prefixed(string message) => $"{SystemName}: {message}";
}
