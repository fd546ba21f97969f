/*
 * Declares the token abstraction the license-usage sources call, the audiences a token can be
 * requested for (Graph or Log Analytics), the error kinds carried by LicenseUsageException, and a
 * seat comparison enum.
 */
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

public enum SeatComparison { Unknown, Above, Equal, Below }

/// <summary>Wo der Zugriffstoken herkommt, je Audience.</summary>
public interface ITokenProvider
{
    string Mode { get; }
    Task<string> GetTokenAsync(TokenAudience audience, CancellationToken ct);
}

public enum TokenAudience { Graph, LogAnalytics }

public enum LicenseUsageErrorKind
{
    Other, NoPremiumLicense, MissingConsent, MissingRole, Throttled, Login, Certificate, Configuration,
    Disabled,
    NoticeNotConfirmed,
    /// <summary>Der Log-Analytics-Arbeitsbereich ist nicht erreichbar.</summary>
    WorkspaceUnreachable
}
