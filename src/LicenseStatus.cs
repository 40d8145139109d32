namespace MelveVo.Plugin.Payments.PayPlugPayment;

/// <summary>
/// Represents the licence status of the plugin
/// </summary>
public enum LicenseStatus
{
    Registered = 1,
    Trial = 2,
    TrialExpired = 3,
    Expired = 4
}
