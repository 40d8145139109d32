using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services
{
    public partial class PayPlugPaymentManager : IPayPlugPaymentManager
    {
        /// <summary>
        /// Handle a successful payment paid with a saved payment method.
        /// - register the usage of the payment method on a recurring order (save an order note)
        /// - if enabled, save the card for future payments
        /// </summary>
        /// <param name="payment">Payment object</param>
        /// <param name="order">Order</param>
        public async Task ProcessSuccessedPaymentAsync(Domain.Api.PayPlugPayment payment, Order order, PayPlugPaymentSettings settings)
        {
            var card = payment.Card;

            if (card == null || !IsSavedCardId(card.Id))
                return;

            //log usage of the payment method on a recurring order
            if (await IsRecurringOrderAsync(order) &&
                !string.Equals(order.SubscriptionTransactionId, card.Id, StringComparison.OrdinalIgnoreCase))
            {
                order = await _orderService.GetOrderByIdAsync(order.Id);
                order.SubscriptionTransactionId = card.Id;
                await _orderService.UpdateOrderAsync(order);

                await SaveOrderNoteAsync(order, $"Pay with saved method {card.Id} - {card.Display}");
            }

            //card saving is enabled
            if (settings.AllowSaveCard)
            {
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

                if (customer is not null && await _customerService.IsRegisteredAsync(customer))
                {
                    //get all metadata already attached to a card for this customer (to find out whether this card is already saved)
                    var metadata = await _genericAttributeService
                        .GetAttributeAsync<string>(customer, GetSavedCardAttributeKey(settings), order.StoreId);

                    if (string.IsNullOrWhiteSpace(metadata) || !metadata.Contains(card.Id))
                    {
                        await SaveSavedCardAsync(customer, card, order.StoreId, settings);

                        await SaveOrderNoteAsync(order, $"Register the payment method {card.Id} - {card.Display}");
                    }
                }
            }
        }

        /// <summary>
        /// Save an order note about the card used on the order
        /// </summary>
        public async Task SaveOrderUseCardNoteAsync(Order order, string method)
        {
            if (string.IsNullOrWhiteSpace(method))
                return;

            order = await _orderService.GetOrderByIdAsync(order.Id);
            var customValues = new CustomValues();
            customValues.FillByXml(order.CustomValuesXml, false);

            string customname = await _localizationService.GetResourceAsync(PayPlugDefaults.UseCardNoteLocaleKey);

            if (string.IsNullOrWhiteSpace(customname))
            {
                customname = "Used payment card";
            }

            if (!customValues.Any(p => p.Name == customname))
            {
                customValues[customname] = method;
                order.CustomValuesXml = customValues.SerializeToXml();
                await _orderService.UpdateOrderAsync(order);
            }
        }
    }
}
