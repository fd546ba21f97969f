/*
 * Declares immutable records that carry Entra app registration and library status values for
 * diagnostics.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Entra app registration status for diagnostics.</summary>
public sealed record AppRegistrationInfo(
    bool Readable,
    IReadOnlyList<string> PublicClientRedirectUris,
    bool PublicClientFlowsAllowed,
    IReadOnlyList<string>? ConfiguredLogPermissions = null);

/// <summary>
/// Bundles one library's label, reachability flag and optional error text with versioning,
/// version-limit and quota figures, each nullable so a value can be left unset.
/// </summary>
public sealed record class LibraryInfo(string Label, bool Reachable, string? Error, bool? Versioning, int? MajorVersionLimit, long? QuotaRemaining, long? QuotaTotal);
