/*
 * Maps a PayPlug payment to one of seven lowercase status strings and groups those strings into
 * final, success, failure and started sets. FromPayment picks the status, and every predicate
 * compares through Is, which ignores case.
 */
using MelveVo.Plugin.Payments.PayPlugPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.PayPlugPayment.Services;

public static class PayPlugPaymentStatus
{
    public const string Open = "open";
    public const string Pending = "pending";
    public const string Authorized = "authorized";
    public const string Paid = "paid";
    public const string Canceled = "canceled";
    public const string Expired = "expired";
    public const string Failed = "failed";

    /// <summary>
    /// Checks run in priority order: IsPaid beats any failure code, and a failure code beats
    /// IsAuthorized or IsPending, so a paid payment that carries a failure code still returns
    /// "paid".
    /// </summary>
    public static string FromPayment(
        Domain.Api.PayPlugPayment payment)
    {
        if (payment == null)
        {
            return Open;
        }

        if (payment.IsPaid == true)
        {
            return Paid;
        }

        // A failure object with a blank code is ignored and falls through to the authorized and
        // pending checks.
        if (payment.Failure != null
            && !string.IsNullOrWhiteSpace(payment.Failure.Code))
        {
            if (Is(payment.Failure.Code, PayPlugFailureCode.Timeout))
            {
                return Expired;
            }

            if (Is(payment.Failure.Code, PayPlugFailureCode.Aborted))
            {
                return Canceled;
            }

            return Failed;
        }

        if (payment.IsAuthorized == true)
        {
            return Authorized;
        }

        if (payment.IsPending == true)
        {
            return Pending;
        }

        return Open;
    }

    /// <summary>
    /// Authorized and pending are not final, because a later notification can still move them to
    /// paid or a failure.
    /// </summary>
    public static bool IsFinal(
        string? status)
    {
        return Is(status, Paid) || IsFailure(status);
    }

    public static bool IsSuccess(
        string? status)
    {
        return Is(status, Paid) || Is(status, Authorized);
    }

    public static bool IsFailure(
        string? status)
    {
        return Is(status, Canceled)
               || Is(status, Expired)
               || Is(status, Failed);
    }

    public static bool IsStarted(
        string? status)
    {
        return IsSuccess(status) || Is(status, Pending);
    }

    public static bool Is(
        string? status,
        string expected)
    {
        // A null status becomes an empty string, so it matches none of the constants.
        return string.Equals(
            status ?? string.Empty,
            expected,
            StringComparison.OrdinalIgnoreCase);
    }
}
