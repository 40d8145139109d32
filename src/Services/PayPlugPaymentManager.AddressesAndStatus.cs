/*
 * Builds the PayPlug billing and delivery addresses for a payment, moves orders to authorized or
 * paid once a PayPlug payment reports it, stores a customer's saved card, and fetches the EUR
 * currency or throws. The two mark methods follow the same sequence: reload the order by id, ask
 * the order processing service whether the change is allowed, check the amount with
 * ControlMontantAsync, then apply the change. Because of the reload, a stale order object from the
 * caller is not used for the check or the update.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Mvc.Routing;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain;
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

public partial class PayPlugPaymentManager : IPayPlugPaymentManager
{
public async Task<(PayPlugAddress? BillingAddress, PayPlugAddress? ShippingAddress)> BuildAddressesAsync(
Address billingAddress, string? email, string language, Address? shippingAddress,
bool requiresShipping, bool pickupInStore)
{
// The billing address is built first because every delivery choice below copies it or borrows its
// phone number. If it comes back null, the delivery address stays null too.
var invoiceAddress = await BuildCustomerAddressAsync(billingAddress, email, language);
PayPlugAddress? deliveryAddress = null;

if (invoiceAddress != null)
{
// The delivery type is chosen as follows. No shipping needed gives Other. Pickup gives
// ShipToStore. A missing shipping address, or one with the same record id as billing, gives
// BillingAddress. Otherwise the shipping address is built as NewAddress.
if (!requiresShipping)
{
deliveryAddress = invoiceAddress.Clone();
deliveryAddress.DeliveryType = PayPlugDefaults.DeliveryType.Other;
}
else
{
if (pickupInStore)
{
deliveryAddress = invoiceAddress.Clone();
deliveryAddress.DeliveryType = PayPlugDefaults.DeliveryType.ShipToStore;
}
else
{
// Records are compared by id, not by content, so a separate address record with identical fields
// still takes the NewAddress path.
if (shippingAddress == null || shippingAddress.Id == billingAddress.Id)
{
deliveryAddress = invoiceAddress.Clone();
deliveryAddress.DeliveryType = PayPlugDefaults.DeliveryType.BillingAddress;
}
else
{
deliveryAddress = await BuildCustomerAddressAsync(shippingAddress, email, language, PayPlugDefaults.DeliveryType.NewAddress);

// A shipping address without a mobile number takes the number from the billing address.
if (deliveryAddress != null && string.IsNullOrWhiteSpace(deliveryAddress.MobilePhoneNumber))
deliveryAddress.MobilePhoneNumber = invoiceAddress.MobilePhoneNumber;

// If the shipping address cannot be built, a copy of the billing address is used, so a delivery
// address is still returned.
if (deliveryAddress == null)
{
deliveryAddress = invoiceAddress.Clone();
deliveryAddress.DeliveryType = PayPlugDefaults.DeliveryType.BillingAddress;
}
}
}
}
}

return (invoiceAddress, deliveryAddress);
}

public async Task MarkAsAuthorizedAsync(Domain.Api.PayPlugPayment payment, Order? order)
{
// The order argument must not be null. Only its Id is used, and the order is reloaded so the check
// and update act on stored state.
order = await _orderService.GetOrderByIdAsync(order!.Id);

// When the order cannot move to authorized, nothing happens, not even a note. A repeated call for
// an order that is already authorized therefore changes nothing.
if (_orderProcessingService.CanMarkOrderAsAuthorized(order!))
{
await ControlMontantAsync(payment, order!);

await _orderProcessingService.MarkAsAuthorizedAsync(order!);

var note = new StringBuilder();
note.AppendLine($@"Waiting for PayPlug payment validation: {payment.Id}.");

// Uses the expiry date PayPlug returned when there is one. Otherwise the note states the default
// number of days from PayPlugDefaults.
if (payment.Authorization?.ExpiresAtUtc is { } expiresAtUtc)
note.AppendLine($@"Authorization expires at: {expiresAtUtc:dd.MM.yyyy HH:mm} UTC.");
else
note.AppendLine($@"Authorization expires in: {PayPlugDefaults.AuthorizationDays} days.");

await SaveOrderNoteAsync(order!, note.ToString(), false, false);
}
}

public async Task MarkAsPaidAsync(Domain.Api.PayPlugPayment payment, Order? order)
{
order = await _orderService.GetOrderByIdAsync(order!.Id);

if (_orderProcessingService.CanMarkOrderAsPaid(order!))
{
await ControlMontantAsync(payment, order!);

// The capture id and result are saved before MarkOrderAsPaidAsync, so the paid order already
// carries the PayPlug payment id.
order!.CaptureTransactionId = payment.Id;
order.CaptureTransactionResult = "Success";
await _orderService.UpdateOrderAsync(order!);

await _orderProcessingService.MarkOrderAsPaidAsync(order!);
}

// Unlike the authorize path, this note is appended even when the order cannot be marked paid, so
// every call leaves a note.
await AppendPaymentStateNoteAsync(order, payment);
}

public async Task SaveSavedCardAsync(Customer? customer, PayPlugCard? card,
int storeId, PayPlugPaymentSettings settings)
{
// Returns without saving when the customer, the card or the card id is missing, so any card
// already stored stays in place.
if (customer == null || card == null || string.IsNullOrWhiteSpace(card.Id)) return;

var savedCard = new PayPlugSavedCard
{
Id = card.Id,
Last4 = card.Last4,
Brand = card.Brand,
ExpMonth = card.ExpMonth,
ExpYear = card.ExpYear,
SavedOnUtc = DateTime.UtcNow,
};

// Stored as JSON in a generic attribute for each store, under a key derived from the settings.
// Each store therefore keeps its own card per customer, and a new save replaces the previous one.
await _genericAttributeService.SaveAttributeAsync(customer, GetSavedCardAttributeKey(settings), JsonConvert.SerializeObject(savedCard), storeId);

if (_showDebugInfo)
await LogAsync(@$"Updated saved card. " +
@$"CardId: [{card.Id}], Card: [{savedCard.Display}], CustomerId: {customer.Id}, Store: {storeId}.");
}

private async Task<Currency> GetEurCurrencyOrThrowAsync()
{
var currency = await GetEurCurrencyAsync();

// A missing EUR currency becomes a NopException carrying the localized text, for callers that
// cannot go on without it.
if (currency == null)
throw new NopException(await _localizationService.GetResourceAsync("payment.paypalservicenotsupportcurrency"));

return currency;
}
}
