namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>The outcome of one usage count, compared against the licensed seats where these are known.</summary>
public sealed record LicenseUsageResult
{
    public required int MinimumUsers { get; init; }

    public required int Days { get; init; }

    public required DateTimeOffset FromUtc { get; init; }

    public required DateTimeOffset QueriedAtUtc { get; init; }

    public int? Seats { get; init; }

    public required string Source { get; init; }

    public required string Mode { get; init; }

    public required CoverageInfo Coverage { get; init; }

    public string? TenantId { get; init; }

    public required string Account { get; init; }

    public int RecordsRead { get; init; }

    public string Headline => LicenseUsageNotice.Headline(MinimumUsers, Days);

    public SeatComparison Comparison
    {
        get
        {
            if (Seats is not { } seats)
            {
                return SeatComparison.Unknown;
            }

            // Only a strict excess counts as Above. Equal counts stay apart from Below, so 0 users
            // against 0 seats gives Equal.
            if (MinimumUsers > seats)
            {
                return SeatComparison.Above;
            }

            return MinimumUsers == seats ? SeatComparison.Equal : SeatComparison.Below;
        }
    }

    public string ComparisonText => Comparison switch
    {
        SeatComparison.Above => "Mehr aktive Benutzer als Lizenzen: Lizenzierung prüfen",
        SeatComparison.Below => "Weniger aktive Benutzer als Lizenzen. Das bedeutet nicht, dass Lizenzen frei sind (siehe Hinweis).",
        SeatComparison.Equal => "Genauso viele aktive Benutzer wie Lizenzen. Benutzer ohne Anmeldung im Zeitraum sind nicht erfasst (siehe Hinweis).",
        _ => "Keine lizenzierte Anzahl bekannt (Lizenzdatei ohne Benutzerzahl oder keine Lizenz); bitte manuell eintragen.",
    };

    public IReadOnlyList<string> CoverageHints => Coverage.Hints(FromUtc);
}

/// <summary>One run of the check: a result, or the kind of failure and its message.</summary>
public sealed record LicenseUsageRun(
    LicenseUsageResult? Result,
    LicenseUsageErrorKind? ErrorKind = null,
    string? Error = null,
    AssignmentInfo? Fallback = null)
{
    /// <summary>
    /// A run that carries both a result and an error kind is not Ok.
    /// </summary>
    public bool Ok => Result != null && !ErrorKind.HasValue;
}

/// <summary>What the caller asks to be counted; the window defaults to 90 days.</summary>
public sealed record LicenseUsageRequest
{
    public required string DriveAppId { get; init; }

    public int Days { get; init; } = 90;

    public int? Seats { get; init; }

    public string? TenantId { get; init; }

    public required string Account { get; init; }

    public bool Unattended { get; init; }
}

/// <summary>The explicit confirmation required before user names are shown, together with its purpose.</summary>
public sealed record NamesConfirmation(string TypedWord, string Purpose, string OtherText)
{
    public string? Problem()
    {
        // The comparison is trimmed and ordinal, so " NAMEN " passes while "namen" or a null word
        // fails.
        if (!string.Equals(TypedWord?.Trim(), "NAMEN", StringComparison.Ordinal))
        {
            return "Bitte das Wort NAMEN eintippen.";
        }

        // The purpose must be one of the listed values before the "Sonstiges" rule below applies.
        if (!LicenseUsageNotice.NamesPurposes.Contains(Purpose))
        {
            return "Bitte einen Zweck auswählen.";
        }

        // For "Sonstiges", a description made only of whitespace is treated as missing.
        if (Purpose == "Sonstiges" && string.IsNullOrWhiteSpace(OtherText))
        {
            return "Bei „Sonstiges“ ist eine Beschreibung des Zwecks Pflicht.";
        }

        return null;
    }

    /// <summary>
    /// For "Sonstiges", the trimmed description is appended, for example "Sonstiges: Audit". Other
    /// purposes are returned unchanged.
    /// </summary>
    public string PurposeText => Purpose == "Sonstiges" ? Purpose + ": " + OtherText.Trim() : Purpose;
}

/// <summary>The named users for a window, with the stated purpose and the source they were read from.</summary>
public sealed record NamesResult(
    IReadOnlyList<NamedUser> Users,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string Purpose,
    string Source);
