/*
 * Supplies access tokens per resource, along with the tenant key and the UPN. GetAccessTokenAsync
 * can be cancelled. The file also defines the kinds of channel and the categories of remote
 * errors.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LorvaLin.Drive.Core.Remote;

public interface ITokenProvider
{
    string TenantKey { get; }

    string Upn { get; }

    Task<string> GetAccessTokenAsync(string resource, CancellationToken ct);
}

public enum ChannelKind
{
    Standard,
    Private,
    Shared
}

public enum RemoteErrorKind
{
    Unknown,
    Unauthorized,
    AccessDenied,
    NotFound,
    Throttled,
    Network,
    ResyncRequired,
    LoginRequired,
    Conflict,
    PreconditionFailed,
    Locked,
    InsufficientStorage,
    NotProvisioned,
    ServerError,
    Auth,
    Timeout,
    Transient
}
