/*
 * Classifies a certificate's validity window against a reference time and reports the whole days
 * left until expiry, rounded up.
 */
using System;

namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents certificate validity evaluation.
/// </summary>
public sealed record CertificateValidity(
    CertificateStatus Status,
    int DaysRemaining)
{
    /// <summary>
    /// Calculates validity from certificate dates.
    /// </summary>
    public static CertificateValidity From(
        DateTimeOffset notBefore,
        DateTimeOffset notAfter,
        DateTimeOffset? now = null)
    {
        var current =
            now ?? DateTimeOffset.UtcNow;

        if (current < notBefore)
        {
            // Before the start date, the day count still runs to notAfter, not to notBefore.
            return new CertificateValidity(
                CertificateStatus.NotYetValid,
                (int)Math.Ceiling(
                    (notAfter - current).TotalDays));
        }

        if (current > notAfter)
        {
            return new CertificateValidity(
                CertificateStatus.Expired,
                0);
        }

        // Ceiling counts a partial day as a full one, so 29.2 days left gives 30.
        var remaining =
            Math.Max(
                0,
                (int)Math.Ceiling(
                    (notAfter - current).TotalDays));

        // The 30-day threshold is inclusive: 30 remaining days reports ExpiringSoon, while 31
        // reports Valid.
        return new CertificateValidity(
            remaining <= 30
                ? CertificateStatus.ExpiringSoon
                : CertificateStatus.Valid,
            remaining);
    }
}
