/*
 * Maps a Sectigo order code, expiry and cancel flag to a panel certificate status. It also groups
 * statuses into an issued set and an ended-without-certificate set, which SectigoValidationSteps
 * uses to settle step status.
 */
using Hostpanel.Sdk.Plugins.Enums;
using System;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain
{
    /// <summary>
    /// What an order reports against the panel's lifecycle.
    /// </summary>
    public static class SectigoStatuses
    {
        /// <summary>
        /// The current time is passed in rather than read here, so the result depends only on the
        /// arguments.
        /// </summary>
        public static CertificateStatus? Of(int code, DateTimeOffset? notAfter, bool cancelled, DateTimeOffset now)
        {
            switch (code)
            {
                case SectigoErrorCodes.Success:
                    // A success code on its own maps to Incomplete, not Active.
                    return CertificateStatus.Incomplete;
                case SectigoErrorCodes.AwaitingPayment:
                    return CertificateStatus.Pending;
                case SectigoErrorCodes.Rejected:
                    // The cancel flag matters only for a rejected order, where it separates a
                    // cancellation from a failed transaction.
                    if (cancelled)
                        return CertificateStatus.Cancelled;
                    return CertificateStatus.TransactionFailed;
                case SectigoErrorCodes.Revoked:
                    return CertificateStatus.Revoked;
                case SectigoErrorCodes.AwaitingPaymentOrAvailable:
                case SectigoErrorCodes.CertificateAttached:
                    // Codes 1 and 2 count as Expired once notAfter is at or before now; with no
                    // notAfter the order stays Active.
                    return notAfter is { } expiry && expiry <= now
                        ? CertificateStatus.Expired
                        : CertificateStatus.Active;
                // Any code not listed yields null, which leaves it to the caller to decide what an
                // unknown code means.
                default:
                    return null;
            }
        }

        /// <summary>
        /// These are the statuses where a certificate was issued, and validation steps count as
        /// complete for every one of them.
        /// </summary>
        public static bool WasIssued(CertificateStatus status) =>
            status is CertificateStatus.Active
                or CertificateStatus.Revoked
                or CertificateStatus.Expired;

        public static bool EndedWithoutCertificate(CertificateStatus status) =>
            status is CertificateStatus.TransactionFailed or CertificateStatus.Cancelled;
    }
}
