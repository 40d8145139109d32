using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

using PayPlugPayment = MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api.PayPlugPayment;

public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
    public async Task ApplyRefundsAsync(
        PayPlugPayment payment,
        Order order)
    {
        // ============================================================
        // INITIALISATION DU REMBOURSEMENT ÉLÉMENTAIRE
        // ------------------------------------------------------------
        // Les remboursements partiels PayPlug sont cumulatifs.
        // L'entité PayPlugPayment stocke donc :
        //
        // - le montant total remboursé à date depuis son origine chez PayPlug
        //
        // Comme le webhook peut recevoir plusieurs remboursements successifs :
        //
        // premier remboursement PayPlug
        //     ->
        // amount_refunded = 1000
        //
        // deuxième remboursement PayPlug
        //     ->
        // amount_refunded = 2500
        //
        // troisième remboursement PayPlug
        //     ->
        // amount_refunded = 4000
        //
        // il est nécessaire de :
        //
        // - conserver le delta à traiter lors de l'appel webhook courant
        // - mettre à jour ensuite l'entité NOP avec le total remboursé connu chez PayPlug
        //
        // Le montant récupéré via :
        //
        // payment.AmountRefunded
        //
        // correspond donc à l'état GLOBAL PayPlug du remboursement,
        // pas nécessairement au delta du webhook courant.
        // ============================================================

        if (payment.AmountRefunded.GetValueOrDefault() <= 0)
            return;

        var refundCacheKey = new CacheKey(
            string.Format(
                PayPlugDefaults.RefundInProgressCacheKey,
                order.Id));

        if (await _staticCacheManager.GetAsync(
            refundCacheKey,
            () => false))
            return;

        // ============================================================
        // CONTEXTE DÉVISE COMMANDE / RÉGLEMENT
        // ------------------------------------------------------------
        // PayPlug travaille en euros.
        //
        // Le montant "zero cents" récupéré via payment.AmountRefunded
        // correspond à l'état global PayPlug du remboursement.
        //
        // Ce montant métier PayPlug doit être transformé en montant
        // exprimé dans la devise de la commande NOP.
        //
        // Le traitement de refund nécessite donc toujours :
        //
        // 1. lecture de l'objet commande actif
        // 2. conversion PayPlug centimes -> montant devise commande
        // 3. calcul du delta transactionnel courant
        // 4. traitement refund offline optionnel
        // 5. traçabilité notes NOP
        // ============================================================

        order = await _orderService.GetOrderByIdAsync(order.Id);

        var totalRefundedAmount =
            await FromEurCentsAsync(
                payment.AmountRefunded.Value,
                order);

        var amountRefundedDelta =
            totalRefundedAmount - order.RefundedAmount;

        if (amountRefundedDelta < 0.01m)
            return;

        var amountRefunded =
            PayPlugMoney.Format(
                payment.AmountRefunded,
                payment.Currency);

        if (Math.Abs(
                order.OrderTotal -
                totalRefundedAmount) < 0.01m
            && _orderProcessingService.CanRefundOffline(order))
        {
            // Remboursement total
            await _orderProcessingService.RefundOfflineAsync(order);

            await SaveOrderNoteAsync(
                order,
                $"Remboursement PayPlug identifié {payment.Id} : {amountRefunded}. Commande remboursée dans NOP.",
                false);
        }
        else if (_orderProcessingService.CanPartiallyRefundOffline(
                     order,
                     amountRefundedDelta))
        {
            // Remboursement partiel
            await _orderProcessingService.PartiallyRefundOfflineAsync(
                order,
                amountRefundedDelta);

            await SaveOrderNoteAsync(
                order,
                $"Remboursement partiel PayPlug identifié {payment.Id} : {amountRefunded}. " +
                $"Commande remboursée partiellement dans NOP pour {amountRefundedDelta.ToString("0.########", CultureInfo.InvariantCulture)}.",
                false);
        }
        else
        {
            await SaveOrderNoteAsync(
                order,
                $"Remboursement PayPlug identifié {payment.Id} : {amountRefunded}. " +
                $"Veuillez mettre à jour manuellement le statut de paiement de la commande de '{order.PaymentStatus}' en remboursé.",
                true);
        }
    }
    public async Task ControlMontantAsync(
    PayPlugPayment payment,
    Order order)
    {
        // =====================================================================
        // PayPlug transmet toujours les montants de paiement en centimes :
        //
        //     187250
        //
        // Ces montants correspondent toujours à des euros.
        //
        // NOP peut cependant placer la commande dans une autre devise :
        //
        //     CHF
        //
        // Le total de la commande NOP est donc converti en centimes d'euro
        // avant comparaison.
        //
        // Ainsi :
        //
        // le montant payment.Amount associé au paiement PayPlug NE DOIT JAMAIS
        // être comparé directement à :
        //
        //     order.OrderTotal
        //
        // =====================================================================

        var amount =
            payment.Amount ??
            payment.Authorization?.AuthorizedAmount;

        if (amount.HasValue)
        {
            // convertire l'orderTotal NOP dans euro avant calcul
            var convertedAmount =
                await ToEurCentsAsync(
                    order.OrderTotal,
                    order);

            var paymentEurAmount =
                amount.Value;

            var paymentCurrency =
                payment.Currency;

            var currencyMatches =
                string.IsNullOrWhiteSpace(paymentCurrency)
                || string.Equals(
                    paymentCurrency,
                    PayPlugDefaults.Currency,
                    StringComparison.OrdinalIgnoreCase);

            var amountDiff =
                Math.Abs(paymentEurAmount - convertedAmount);

            if (_showDebugInfo)
            {
                await LogAsync(
                    $"PayPlug montant contrôlé : OrderId={order.Id}, " +
                    $"OrderTotal={order.OrderTotal}, " +
                    $"convertedAmount={convertedAmount}, " +
                    $"paymentAmount={paymentEurAmount}, " +
                    $"paymentCurrency={paymentCurrency}");
            }

            if (currencyMatches && amountDiff == 0)
            {
                return;
            }

            if (currencyMatches && amountDiff <= 1)
            {
                await SaveOrderNoteAsync(
                    order,
                    $"Montant PayPlug {PayPlugMoney.Format(amount, null)} versus total NOP {PayPlugMoney.Format((long?)convertedAmount)}. " +
                    $"Commande={order.Id}. Différence d'un centime détectée.",
                    true);

                return;
            }

            var details = new StringBuilder();

            details.AppendLine(
                $"Montant PayPlug {PayPlugMoney.Format(amount, paymentCurrency)} versus total NOP {PayPlugMoney.Format((long?)convertedAmount)}. Commande={order.Id}.");

            if (!string.Equals(
                    order.CustomerCurrencyCode,
                    PayPlugDefaults.Currency,
                    StringComparison.OrdinalIgnoreCase))
            {
                details.AppendLine(
                    $"Devise client : {order.CustomerCurrencyCode}, taux commande : {order.CurrencyRate}.");
            }

            await SaveOrderNoteAsync(
                order,
                details.ToString(),
                true);

            throw new NopException(details.ToString());
        }

    }
}
