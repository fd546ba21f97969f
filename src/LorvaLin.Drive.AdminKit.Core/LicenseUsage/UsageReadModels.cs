using System;
using System.Collections.Generic;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// Ein Benutzer mit dem Zeitpunkt seiner letzten Anmeldung.
public sealed record UserSeen(string UserId, DateTimeOffset LastUtc);

/// Ergebnis eines Laufs gegen einen Tenant: die Benutzer, die Zahl der gelesenen
/// Einträge und der Beginn der Abdeckung in den Daten.
public sealed record UsageRead(
    IReadOnlyList<UserSeen> Users,
    int Records,
    DateTimeOffset CoveredFromUtc);

/// Ein Benutzer mit Anmeldename und letzter Anmeldung.
public sealed record NamedUser(string UserPrincipalName, DateTimeOffset LastSignInUtc);
