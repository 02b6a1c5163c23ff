/*
 * Result models returned by SubscriptionPaymentClient. Each has Success, an HttpStatus that is 0
 * when no HTTP response arrived, and server values that stay at their defaults when the body could
 * not be parsed.
 */
using System;

namespace BrilaTro.Services
{
    internal sealed class SubscriptionQuoteResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? FormattedPrice { get; set; }
        public decimal Amount { get; set; }
        public bool PaymentReady { get; set; }
        public DateTime? LicenseEndDate { get; set; }
        public string? PackageName { get; set; }
        public string? FirmaAdi { get; set; }
        public int HttpStatus { get; set; }
    }

    internal sealed class SubscriptionSessionResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? MerchantOid { get; set; }
        /// <summary>
        /// Whenever Success is true, this is non-blank, because CreateSessionAsync requires it.
        /// </summary>
        public string? IframeUrl { get; set; }
        public string? FormattedPrice { get; set; }
        public string? PackageName { get; set; }
        public bool IsTestMode { get; set; }
        public int HttpStatus { get; set; }
    }

    internal sealed class SubscriptionStatusResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// CheckStatusAsync sets this to "pending" when the server gave no status or no body
        /// parsed.
        /// </summary>
        public string? Status { get; set; }
        public bool Applied { get; set; }
        public bool TestMode { get; set; }
        public string? FailedReason { get; set; }
        public string? FormattedPrice { get; set; }
        public DateTime? NewValidUntilUtc { get; set; }
        public int HttpStatus { get; set; }
        /// <summary>
        /// CheckStatusAsync never sets this, so it stays null; error text comes through
        /// FailedReason instead.
        /// </summary>
        public string? Message { get; set; }
    }
}
