using System;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

#if DUPLICATE_TYPES // built from Settings.cs
/// Failure classes. They distinguish "no matching audit entry" from
/// "the tenant has no premium license" (documented by Microsoft: HTTP 403,
/// InvalidLicense, 'Neither tenant is B2C or tenant doesn't have premium license')
/// and from "missing consent".
public enum LicenseUsageErrorKind
{
    /// Tenant has no Entra ID P1/P2.
    NoPremiumLicense,
    /// App registration lacks AuditLog.Read.All / Directory.Read.All or has no
    /// administrator consent.
    MissingConsent,
    /// Signed-in account lacks a role that grants reading the sign-in logs.
    MissingRole,
    /// No matching sign-in entries found.
    NoMatchingEntries,
    /// Throttled even after retries (HTTP 429/503).
    Throttled,
    /// Source service returned other HTTP status.
    Http,
}
#endif

/// Failure that carries a <see cref="LicenseUsageErrorKind"/> for the caller.
public sealed class LicenseUsageException : Exception
{
    public LicenseUsageException(LicenseUsageErrorKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    public LicenseUsageErrorKind Kind { get; }
}
