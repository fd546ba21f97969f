using System.Collections.Generic;

namespace LorvaLin.Drive.Config.Services;

/// <summary>A single permission check: resource, scope, purpose and whether it is granted.</summary>
public sealed record ScopeCheck(string Resource, string Scope, string Purpose, bool Granted);

/// <summary>Result of signing in: who, what's granted, and other scopes present.</summary>
public sealed record LoginResult(
    string Upn,
    IReadOnlyList<ScopeCheck> Scopes,
    IReadOnlyList<string> OtherScopes,
    string SharePointNote);

/// <summary>Outcome of deciphering a pasted SharePoint URL.</summary>
public sealed record UrlCheckResult(
    string SiteUrl,
    string Library,
    string Folder,
    string TargetUrl,
    string DriveId,
    string Versioning,
    string Write);
