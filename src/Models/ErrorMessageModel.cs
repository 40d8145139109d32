namespace MelveVo.Plugin.Payments.PayPlugPayment.Models;

/// <summary>
/// Represents the model of the plugin's error pages
/// </summary>
public class ErrorMessageModel
{
    public IList<string> Warnings { get; set; } = new List<string>();

    public string ReturnUrl { get; set; }

    public string ReturnText { get; set; }
}
