using System;
using System.Globalization;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

/// <summary>
/// Provides amount conversion helpers between nopCommerce and Payplug APIs.
/// </summary>
public static class PayPlugMoney
{
    /// <summary>
    /// Converts a decimal amount to the smallest currency unit.
    /// </summary>
    public static long ToCents(decimal amount) =>
        (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Converts an amount in the smallest currency unit to a decimal value.
    /// </summary>
    public static decimal FromCents(long cents) =>
        (decimal)cents / 100m;

    /// <summary>
    /// Rounds an amount to two decimal places.
    /// </summary>
    public static decimal Round(decimal amount) =>
        Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Formats an amount expressed in smallest currency units for display.
    /// </summary>
    public static string Format(long? cents, string currency = null) =>
        $"{FromCents(cents ?? 0).ToString("0.00", CultureInfo.InvariantCulture)} {(string.IsNullOrWhiteSpace(currency) ? PayPlugDefaults.Currency : currency)}";

    /// <summary>
    /// Formats a decimal amount for display.
    /// </summary>
    public static string Format(decimal amount) =>
        $"{amount.ToString("0.00", CultureInfo.InvariantCulture)} {PayPlugDefaults.Currency}";
}
