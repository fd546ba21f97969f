/*
 * Builds an audit report from sections of traffic-light items, facts, notes and warning notices,
 * and renders it as Markdown or as a single self-contained HTML page. The overall light and exit
 * code are both derived from the worst item light across all sections. Clock and DefaultHost are
 * read once in the constructor, so tests must set them before creating a Report. Both renderers
 * emit parts in the same order: notices, result line, facts, section tables, notes, footer. Save
 * writes both renderings side by side.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Ein einzelner Prüfpunkt mit Ampelfarbe.</summary>
public sealed record ReportItem(Light Light, string Title, string Detail, string? Recommendation = null);

/// <summary>Abschnitt mit Überschrift und Tabellenzeilen.</summary>
public sealed record ReportSection(string Heading, IReadOnlyList<ReportItem> Items);

/// <summary>
/// Bericht einer Adminkit-Prüfung — erzeugt Markdown und barrierearmes,
/// selbstständiges HTML.
/// </summary>
public sealed class Report
{
    /// <summary>Zeitgeber — in Tests durch einen festen Zeitpunkt ersetzt, sonst
    /// unterscheidet sich der erzeugte Bericht bei jedem Lauf.</summary>
    public static Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    /// <summary>Rechnername für den Berichtskopf — getrennt von der von außen
    /// übergebenen Host-Bezeichnung, damit Tests reproduzierbar bleiben.</summary>
    public static Func<string> DefaultHost { get; set; } = () => Environment.MachineName;

    /// <summary>
    /// Captures the timestamp and host name once here, so changing Clock or DefaultHost afterwards
    /// does not alter an existing report; Host and Notices can still be replaced through an object
    /// initializer.
    /// </summary>
    public Report(string tool, string title)
    {
        Tool = tool;
        Title = title;
        CreatedLocal = Clock();
        Host = DefaultHost();
        Sections = [];
        Facts = [];
        Notes = [];
        Notices = [];
    }

    public string Tool { get; }
    public string Title { get; }
    public string Host { get; init; }
    public DateTime CreatedLocal { get; }
    public List<ReportSection> Sections { get; }
    public List<(string Feld, string Wert)> Facts { get; }
    public List<string> Notes { get; }

    /// <summary>Warnhinweise im Berichtskopf — eigenes Band über der
    /// Ergebniszeile.</summary>
    public IReadOnlyList<(string Feld, string Hinweis)> Notices { get; init; }

    /// <summary>
    /// Takes the highest Light among all items by the enum's ordering. With no sections or items,
    /// DefaultIfEmpty supplies Green, and a maximum of None is also reported as Green, so Overall
    /// is never None.
    /// </summary>
    public Light Overall
    {
        get
        {
            var lights = Sections
                .SelectMany(s => s.Items)
                .Select(i => i.Light);

            var worst = lights.DefaultIfEmpty(Light.Green).Max();
            return worst is Light.None ? Light.Green : worst;
        }
    }

    /// <summary>Ampelwort für die sichtbare Klartextanzeige.</summary>
    public static string LightText(Light l) => l switch
    {
        Light.Red => "ROT",
        Light.Yellow => "GELB",
        Light.Green => "GRÜN",
        _ => "Hinweis",
    };

    /// <summary>
    /// Maps the overall light to a process exit code: Yellow gives 1, Red gives 3, Green gives 0.
    /// Because Overall never yields None, the default arm only covers Green in practice.
    /// </summary>
    public int ExitCode => Overall switch
    {
        Light.Yellow => 1,
        Light.Red => 3,
        _ => 0,
    };

    /// <summary>
    /// Only table cells pass through Cell. Title, notices, facts, headings and notes are inserted
    /// as raw Markdown text.
    /// </summary>
    public string ToMarkdown()
    {
        var sb = new StringBuilder();

        sb.AppendLine($"# {Title}").AppendLine();

        foreach (var (feld, hinweis) in Notices)
        {
            sb.AppendLine($"> **⚠ {feld}**").AppendLine(">").AppendLine($"> {hinweis}").AppendLine();
        }

        // The timestamp is formatted with a fixed German culture, for example 05.03.2024 14:07,
        // independent of the machine's culture settings.
        sb.AppendLine(
            $"**Ergebnis: {LightText(Overall)}** · {Tool} · Host {Host} · " +
            $"{CreatedLocal.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"))} · LorvaLin.Drive Admin-Kit {LorvaLin.Drive.Core.ProductInfo.Version}")
            .AppendLine();

        foreach (var (feld, wert) in Facts)
        {
            sb.AppendLine($"- **{feld}:** {wert}");
        }

        // Adds the blank line that closes the fact list only when there was a list, so an empty
        // Facts list leaves no extra gap.
        if (Facts.Count > 0)
        {
            sb.AppendLine();
        }

        foreach (var section in Sections)
        {
            sb.AppendLine($"## {section.Heading}").AppendLine();
            sb.AppendLine("| Ampel | Prüfpunkt | Ergebnis | Empfehlung |").AppendLine("|---|---|---|---|");

            foreach (var item in section.Items)
            {
                sb.AppendLine(
                    $"| {LightText(item.Light)} | {Cell(item.Title)} | {Cell(item.Detail)} | {Cell(item.Recommendation ?? "")} |");
            }

            sb.AppendLine();
        }

        foreach (var note in Notes)
        {
            sb.AppendLine(note).AppendLine();
        }

        sb.AppendLine("---").AppendLine()
          .AppendLine("LorvaLin.Drive Admin-Kit · Muster IT-Beratung · beratung.example");

        return sb.ToString();
    }

    /// <summary>
    /// Keeps a value inside one Markdown table cell. Pipes are escaped so they don't start a new
    /// column. CR is removed before LF becomes &lt;br&gt;, so a CRLF pair yields a single break.
    /// Example: "a|b\r\nc" becomes "a\|b&lt;br&gt;c".
    /// </summary>
    private static string Cell(string s) =>
        s.Replace("|", "\\|", StringComparison.Ordinal)
         .Replace("\r", "", StringComparison.Ordinal)
         .Replace("\n", "<br>", StringComparison.Ordinal);

    /// <summary>
    /// Every caller-supplied string goes through E for HTML encoding. Only the fixed LightText
    /// words and Color values are inserted unencoded.
    /// </summary>
    public string ToHtml()
    {
        static string E(string s) => WebUtility.HtmlEncode(s);

        // Any light other than Red, Yellow or Green, including None, gets a neutral grey pill.
        static string Color(Light l) => l switch
        {
            Light.Red => "#c62828",
            Light.Yellow => "#f9a825",
            Light.Green => "#2e7d32",
            _ => "#546e7a",
        };

        var sb = new StringBuilder();

        sb.Append(
            "<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.Append($"<title>{E(Title)}</title><style>" +
                  "body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;max-width:1100px}" +
                  "h1{font-size:22px}h2{font-size:17px;margin-top:28px}" +
                  "table{border-collapse:collapse;width:100%}td,th{border:1px solid #ddd;padding:6px 8px;vertical-align:top;text-align:left}" +
                  "th{background:#f4f6f8}.pill{color:#fff;border-radius:10px;padding:2px 10px;font-weight:600;white-space:nowrap}" +
                  "header,footer{color:#555;font-size:13px}footer{margin-top:32px;border-top:1px solid #ddd;padding-top:8px}" +
                  "</style></head><body>");
        sb.Append($"<header>LorvaLin.Drive Admin-Kit {E(LorvaLin.Drive.Core.ProductInfo.Version)} · {E(Tool)} · Host {E(Host)} · " +
                  $"{E(CreatedLocal.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")))}</header>");

        // Warnhinweise stehen vor der Ampel — als barrierearmer Block mit
        // Rahmen und Fettdruck, nicht nur über die Farbe erkennbar.
        foreach (var (feld, hinweis) in Notices)
        {
            sb.Append($"<div role=\"alert\" style=\"border:3px solid #c62828;background:#fff3e0;padding:12px 16px;margin:16px 0;border-radius:6px\">" +
                      $"<p style=\"margin:0 0 6px;font-size:18px;font-weight:700;color:#b71c1c\">⚠ {E(feld)}</p>" +
                      $"<p style=\"margin:0\">{E(hinweis)}</p></div>");
        }

        // The pill shows the light word as text as well as colour, so the result is readable
        // without relying on colour.
        sb.Append($"<h1>{E(Title)} <span class=\"pill\" style=\"background:{Color(Overall)}\">{LightText(Overall)}</span></h1>");

        if (Facts.Count > 0)
        {
            sb.Append("<ul>");
            foreach (var (feld, wert) in Facts)
            {
                sb.Append($"<li><b>{E(feld)}:</b> {E(wert)}</li>");
            }

            sb.Append("</ul>");
        }

        foreach (var section in Sections)
        {
            sb.Append($"<h2>{E(section.Heading)}</h2>" +
                      "<table><tr><th>Ampel</th><th>Prüfpunkt</th><th>Ergebnis</th><th>Empfehlung</th></tr>");

            foreach (var item in section.Items)
            {
                sb.Append(
                    $"<tr><td><span class=\"pill\" style=\"background:{Color(item.Light)}\">{LightText(item.Light)}</span></td>" +
                    $"<td>{E(item.Title)}</td><td>{E(item.Detail)}</td><td>{E(item.Recommendation ?? "")}</td></tr>");
            }

            sb.Append("</table>");
        }

        foreach (var note in Notes)
        {
            sb.Append($"<p>{E(note)}</p>");
        }

        sb.Append("<footer>LorvaLin.Drive Admin-Kit · Muster IT-Beratung · <a href=\"https://www.beratung.example\">beratung.example</a></footer>" +
                  "</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Creates the directory if needed and writes name.md and name.html into it, overwriting
    /// existing files, both as UTF-8 without a byte-order mark. Returns the HTML path.
    /// </summary>
    public string Save(string directory, string name)
    {
        Directory.CreateDirectory(directory);
        var md = Path.Combine(directory, name + ".md");
        var html = Path.Combine(directory, name + ".html");

        File.WriteAllText(md, ToMarkdown(), new UTF8Encoding(false));
        File.WriteAllText(html, ToHtml(), new UTF8Encoding(false));

        return html;
    }
}
