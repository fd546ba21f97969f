using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// The drive-letter ordering: a manually assigned letter of any SharePoint
/// library first, followed by the optional Teams automatic, the optional OneDrive drive, the
/// optional Website search, then the SharePoint lists in ascending slot order. Whoever comes
/// later gets a clear status message and is not mounted. Used at startup, in the planned drives of the
/// Explorer details and mirrored in the wizard's preview so the two can never disagree —
/// hence pure static code with no CBFS or WPF inside.
/// </summary>
public static class DriveLetterRules
{
    /// <summary>Planned/type labels.</summary>
    public const string KindLibrary = "Bibliothek";
    public const string KindTeams = "Teams-Automatik";
    public const string KindOneDrive = "OneDrive";
    public const string KindSiteSearch = "Website-Suche";
    public const string KindList = "SharePoint-Liste";

    /// <summary>The reason the optional Teams automatic steps back, or null when it may run.</summary>
    public static string? TeamsBlocked(IReadOnlyList<DriveMapping> drives, TeamsSettings teams)
    {
        var owner = drives.FirstOrDefault(d => string.Equals(d.Letter, teams.Letter, StringComparison.OrdinalIgnoreCase));
        if (owner == null) return null;
        return $"Der Buchstabe {teams.Letter}: der Teams-Automatik ist bereits der Zuordnung „{owner.Label}“ (Platz {owner.Slot}, {owner.Source}) zugeordnet. " +
               "Die manuelle Zuordnung hat Vorrang, das Teams-Laufwerk wird nicht eingebunden.";
    }

    /// <summary>The reason the optional OneDrive drive steps back, or null when it may run.</summary>
    public static string? OneDriveBlocked(IReadOnlyList<DriveMapping> drives, TeamsSettings teams, OneDriveSettings oneDrive)
    {
        var library = drives.FirstOrDefault(d => string.Equals(d.Letter, oneDrive.Letter, StringComparison.OrdinalIgnoreCase));
        if (library != null)
            return $"Der Buchstabe {oneDrive.Letter}: des OneDrive-Laufwerks ist bereits der Zuordnung „{library.Label}“ (Platz {library.Slot}, {library.Source}) zugeordnet. " +
                   "Die manuelle Zuordnung hat Vorrang, das OneDrive-Laufwerk wird nicht eingebunden.";
        if (teams.Enabled && string.Equals(teams.Letter, oneDrive.Letter, StringComparison.OrdinalIgnoreCase))
            return $"Der Buchstabe {oneDrive.Letter}: des OneDrive-Laufwerks ist bereits der Teams-Automatik zugeordnet. " +
                   "Die Teams-Automatik hat Vorrang, das OneDrive-Laufwerk wird nicht eingebunden.";
        return null;
    }

    /// <summary>
    /// The place this letter already has within the order above, or null when it is free:
    /// libraries, Teams automatic, then OneDrive, then website search and earlier lists.
    /// <paramref name="before"/> is the list being checked; null means the website search itself,
    /// which only yields to libraries, Teams automatic and OneDrive.
    /// </summary>
    private static string? EarlierOwner(AgentConfiguration c, string letter, ListSourceSettings? before)
    {
        bool Match(string other) => string.Equals(other, letter, StringComparison.OrdinalIgnoreCase);

        if (c.Drives.FirstOrDefault(d => Match(d.Letter)) is { } library)
            return $"der Zuordnung „{library.Label}“ (Platz {library.Slot}, {library.Source}) zugeordnet. Die manuelle Zuordnung hat Vorrang";
        if (c.Teams.Enabled && Match(c.Teams.Letter))
            return "der Teams-Automatik zugeordnet. Die Teams-Automatik hat Vorrang";
        if (c.OneDrive.Enabled && Match(c.OneDrive.Letter))
            return "dem OneDrive-Laufwerk zugeordnet. Das OneDrive-Laufwerk hat Vorrang";
        if (before == null)
            return null;
        if (c.SiteSearch.Enabled && Match(c.SiteSearch.Letter))
            return "der Website-Suche zugeordnet. Die Website-Suche hat Vorrang";
        foreach (var earlier in c.Lists)
        {
            if (ReferenceEquals(earlier, before)) break;
            if (earlier.Slot >= before.Slot) break;
            if (Match(earlier.Letter))
                return $"der SharePoint-Liste „{earlier.Label}“ (Platz {earlier.Slot}) zugeordnet. Der Platz mit der kleineren Nummer hat Vorrang";
        }
        return null;
    }

    /// <summary>The reason the optional Website search steps back, or null when it may run.</summary>
    public static string? SiteSearchBlocked(AgentConfiguration c)
    {
        var owner = EarlierOwner(c, c.SiteSearch.Letter, before: null);
        return owner == null ? null
            : $"Der Buchstabe {c.SiteSearch.Letter}: der Website-Suche ist bereits {owner}, das Websites-Laufwerk wird nicht eingebunden.";
    }

    /// <summary>The reason the given SharePoint list steps back, or null when it may run.</summary>
    public static string? ListBlocked(AgentConfiguration c, ListSourceSettings list)
    {
        var owner = EarlierOwner(c, list.Letter, before: list);
        return owner == null ? null
            : $"Der Buchstabe {list.Letter}: der SharePoint-Liste „{list.Label}“ (Platz {list.Slot}) ist bereits {owner}, die Liste wird nicht eingebunden.";
    }

    /// <summary>
    /// The planned drives including each collision reason: libraries first, then the optional
    /// Teams automatic, OneDrive and Website search, then the SharePoint lists.
    /// </summary>
    public static IReadOnlyList<PlannedDrive> Plan(AgentConfiguration c)
    {
        var plan = c.Drives.Select(d => new PlannedDrive(
            d.Letter, d.Label, KindLibrary, d.AccessMode, d.Source, d.Url, BlockedReason: null)).ToList();
        if (c.Teams.Enabled)
            plan.Add(new PlannedDrive(c.Teams.Letter, c.Teams.DisplayName, KindTeams, c.Teams.AccessMode,
                c.Teams.Sources.GetValueOrDefault(nameof(TeamsSettings.Enabled), ""), "alle Teams des Benutzers", TeamsBlocked(c.Drives, c.Teams)));
        if (c.OneDrive.Enabled)
            plan.Add(new PlannedDrive(c.OneDrive.Letter, c.OneDrive.DisplayNameTemplate, KindOneDrive, c.OneDrive.AccessMode,
                c.OneDrive.Sources.GetValueOrDefault(nameof(OneDriveSettings.Enabled), ""), "/me/drive", OneDriveBlocked(c.Drives, c.Teams, c.OneDrive)));
        if (c.SiteSearch.Enabled)
            plan.Add(new PlannedDrive(c.SiteSearch.Letter, c.SiteSearch.DisplayName, KindSiteSearch, c.SiteSearch.AccessMode,
                c.SiteSearch.Sources.GetValueOrDefault(nameof(SiteSearchSettings.Enabled), ""), SiteSearchTarget(c.SiteSearch), SiteSearchBlocked(c)));
        plan.AddRange(c.Lists.Select(l => new PlannedDrive(
            l.Letter, l.Label, KindList, l.AccessMode, l.Source, l.SiteUrl + " › " + l.List, ListBlocked(c, l))));
        return plan;
    }

    /// <summary>A German summary of what the website search covers, for the wizard's plan and the Explorer details.</summary>
    public static string SiteSearchTarget(SiteSearchSettings s)
    {
        var types = new List<string>();
        if (s.SiteTypes.HasFlag(SiteTypes.Team)) types.Add("Teamwebsites");
        if (s.SiteTypes.HasFlag(SiteTypes.Communication)) types.Add("Kommunikationswebsites");
        if (s.SiteTypes.HasFlag(SiteTypes.Classic)) types.Add("klassische Websites");
        return $"{string.Join(", ", types)}, höchstens {s.MaxSites}" +
               (s.LibraryMode == LibraryMode.AllLibraries ? ", alle Bibliotheken" : "");
    }
}
