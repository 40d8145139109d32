/*
 * Builds a multi-line order note with the PayPlug payment's state, and adds each optional part
 * only when the payment carries it.
 */
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    /// <summary>
    /// Stores a human-readable update of the payment state on an order.
    /// </summary>
    public async Task AppendPaymentStateNoteAsync(Order order, Domain.Api.PayPlugPayment payment)
    {
        var note = new StringBuilder();
        // The note always starts with these fixed lines, and the label is computed the same way as
        // the status in CheckPaymentAsync.
        note.AppendLine("PayPlug state update (production service path)");
        note.AppendLine($"Payment status: {order.PaymentStatus}");
        note.AppendLine($"Payment id: {payment.Id}");
        note.AppendLine($"Mode: {payment.Mode}");
        note.AppendLine($"Payment status label: {PayPlugPaymentStatus.FromPayment(payment)}");
        note.AppendLine($"Behavior: {payment.GetMetadata(PayPlugDefaults.MetadataMode)}");
        note.AppendLine($"Amount: {PayPlugMoney.Format(payment.Amount, payment.Currency)}");

        // The pattern test skips both null and zero refunds, so the line shows only after a
        // refund.
        if (payment.AmountRefunded is > 0)
            note.AppendLine($"Amount refunded: {PayPlugMoney.Format(payment.AmountRefunded, payment.Currency)}");

        if (payment.Authorization is not null)
        {
            note.AppendLine($"Authorized amount: {PayPlugMoney.Format(payment.Authorization.AuthorizedAmount, payment.Currency)}");

            // The "O" format writes dates in round-trip ISO 8601 form.
            if (payment.Authorization.AuthorizedAtUtc is not null)
                note.AppendLine($"Authorized at (UTC): {payment.Authorization.AuthorizedAtUtc:O}");

            if (payment.Authorization.ExpiresAtUtc is not null)
                note.AppendLine($"Authorization expires at (UTC): {payment.Authorization.ExpiresAtUtc:O}");
        }

        if (payment.Is3ds is not null)
            note.AppendLine($"3D Secure: {(payment.Is3ds.Value ? "enabled" : "disabled")}");

        if (payment.Card is not null)
        {
            if (!string.IsNullOrWhiteSpace(payment.Card.Brand))
                note.AppendLine($"Card brand: {payment.Card.Brand}");

            if (!string.IsNullOrWhiteSpace(payment.Card.Last4))
                note.AppendLine($"Card last 4: {payment.Card.Last4}");

            // Expiry is written only when month and year are both present, so no half date
            // appears.
            if (payment.Card.ExpMonth is not null && payment.Card.ExpYear is not null)
                note.AppendLine($"Card expiry: {payment.Card.ExpMonth}/{payment.Card.ExpYear}");

            if (!string.IsNullOrWhiteSpace(payment.Card.Country))
                note.AppendLine($"Card country: {payment.Card.Country}");

            if (!string.IsNullOrWhiteSpace(payment.Card.Id))
                note.AppendLine($"Card id: {payment.Card.Id}");
        }

        if (payment.IsPending)
            note.AppendLine("Pending: true");

        if (payment.Failure is not null)
            note.AppendLine($"Failure: {payment.Failure.Code} - {payment.Failure.Message}");

        if (payment.CreatedAtUtc is not null)
            note.AppendLine($"Created at (UTC): {payment.CreatedAtUtc:O}");

        if (payment.PaidAtUtc is not null)
            note.AppendLine($"Paid at (UTC): {payment.PaidAtUtc:O}");

        if (!string.IsNullOrWhiteSpace(payment.InstallmentPlanId))
            note.AppendLine($"Installment plan id: {payment.InstallmentPlanId}");

        // The null-conditional skips the line when there is no notification or no response code.
        if (payment.Notification?.ResponseCode is not null)
            note.AppendLine($"Notification response code: {payment.Notification.ResponseCode}");

        // The note is saved with the same flags that CheckPaymentAsync uses for its own
        // status-change note.
        await SaveOrderNoteAsync(order, note.ToString(), false, false);
    }
}
