/*
 * Holds the failure codes a payment can report and gathers all eleven in one array. It sorts a
 * code as a card-side problem by matching it against five of them through PayPlugPaymentStatus.Is,
 * so that method's comparison rule decides what counts as a match.
 */
namespace MelveVo.Plugin.Payments.PayPlugPayment.Services
{
    /// <summary>The well-known PayPlug failure codes (in <c>failure.code</c>).</summary>
    public static class PayPlugFailureCode
    {
        /// <summary>
        /// IsCardProblem does not check this code, so it returns false for it.
        /// </summary>
        public const string ProcessingError = "processing_error";
        public const string CardDeclined = "card_declined";
        public const string InsufficientFunds = "insufficient_funds";
        /// <summary>
        /// IsCardProblem counts this as a card problem, as it does the declined, funds, number and
        /// expiration codes.
        /// </summary>
        public const string ThreeDsDeclined = "3ds_declined";
        public const string IncorrectNumber = "incorrect_number";
        public const string FraudSuspected = "fraud_suspected";
        /// <summary>
        /// This code and the scheme-mismatch code are in All, but IsCardProblem returns false for
        /// both.
        /// </summary>
        public const string MethodUnsupported = "method_unsupported";
        public const string CardSchemeMismatch = "card_scheme_mismatch";
        public const string CardExpirationPriorToLastInstallment = "card_expiration_date_prior_to_last_installment_date";
        /// <summary>
        /// Aborted and Timeout are also in All without being card problems.
        /// </summary>
        public const string Aborted = "aborted";
        public const string Timeout = "timeout";

        /// <summary>Every known failure code.</summary>
        public static readonly string[] All =
        {
            ProcessingError, CardDeclined, InsufficientFunds, ThreeDsDeclined, IncorrectNumber,
            FraudSuspected, MethodUnsupported, CardSchemeMismatch, CardExpirationPriorToLastInstallment,
            Aborted, Timeout,
        };

        /// <summary>True when the code points at the card or the card details themselves.</summary>
        public static bool IsCardProblem(string code) =>
            PayPlugPaymentStatus.Is(code, CardDeclined)
            || PayPlugPaymentStatus.Is(code, ThreeDsDeclined)
            || PayPlugPaymentStatus.Is(code, InsufficientFunds)
            || PayPlugPaymentStatus.Is(code, IncorrectNumber)
            || PayPlugPaymentStatus.Is(code, CardExpirationPriorToLastInstallment);
    }
}
