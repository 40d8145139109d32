/*
 * Carries what the checkout payment form needs to render: order and flow modes, warnings, the
 * offered methods and endpoint URLs. The customer's chosen method is posted back in
 * SelectedMethod.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Models;

/// <summary>
/// Represents the checkout payment form model
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    public CreateOrderMode CreateOrderMode { get; set; }

    public PaymentFlow PaymentFlow { get; set; }

    public string RedirectionTip { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, as Methods does, so views can loop over it without
    /// a check.
    /// </summary>
    public IList<string> Warnings { get; set; } = new List<string>();

    public bool TestMode { get; set; }

    public bool UseIntegratedPayment { get; set; }

    public IList<PayPlugMethodModel> Methods { get; set; } = new List<PayPlugMethodModel>();

    public string SelectedMethod { get; set; }

    public string StartPaymentUrl { get; set; }

    public string ForgetCardUrl { get; set; }

    public string ClientLogUrl { get; set; }

    public bool ExternalCheckoutPlugin { get; set; }
}
