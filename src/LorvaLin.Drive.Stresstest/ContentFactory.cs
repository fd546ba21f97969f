using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Testinhalte: Zufallsbytes, gestreamte große Dateien mit Prüfsummen, Text und einfache Office-Dateien (OOXML).</summary>
internal static class ContentFactory
{
    private static readonly string[] Words =
        { "Angebot", "Rechnung", "Prüfung", "Übersicht", "Maßnahme", "Größe", "Lieferung", "Termin", "Kunde", "Projekt", "Besprechung", "Ergebnis" };

    /// <summary>Ordner mit echten, von Word/Excel erzeugten Vorlagen (*.docx, *.xlsx) neben dem Werkzeug.</summary>
    public static string TemplateDir => Path.Combine(AppContext.BaseDirectory, "Vorlagen");

    public static byte[] RandomBytes(Random rng, int count)
    {
        var data = new byte[count];
        rng.NextBytes(data);
        return data;
    }

    /// <summary>Schreibt <paramref name="size"/> Zufallsbytes in Blöcken und gibt SHA-256 und QuickXorHash zurück.</summary>
    public static Hashes WriteRandom(Stream target, Random rng, long size)
    {
        using var sha = SHA256.Create();
        using var qx = new QuickXorHash();
        var buffer = new byte[1024 * 1024];
        for (long left = size; left > 0; left -= buffer.Length)
        {
            var n = (int)Math.Min(buffer.Length, left);
            rng.NextBytes(buffer.AsSpan(0, n));
            target.Write(buffer, 0, n);
            sha.TransformBlock(buffer, 0, n, null, 0);
            qx.TransformBlock(buffer, 0, n, null, 0);
        }
        sha.TransformFinalBlock([], 0, 0);
        qx.TransformFinalBlock([], 0, 0);
        return new Hashes(Convert.ToHexString(sha.Hash!), Convert.ToBase64String(qx.Hash!), size);
    }

    public static string Text(Random rng, int words)
        => string.Join(' ', Enumerable.Range(0, words).Select(_ => Words[rng.Next(Words.Length)])) + ".";

    /// <summary>
    /// Zufällig gewählte Vorlage aus <see cref="TemplateDir"/>, deren Platzhalter „{TEXT}“ im Haupttext
    /// (word/document.xml bzw. xl/sharedStrings.xml) durch den Text ersetzt ist; null ohne Vorlage.
    /// </summary>
    public static byte[]? FromTemplate(Random rng, bool xlsx, string text)
    {
        var templates = Directory.Exists(TemplateDir) ? Directory.GetFiles(TemplateDir, xlsx ? "*.xlsx" : "*.docx") : [];
        if (templates.Length == 0) return null;
        using var ms = new MemoryStream();
        ms.Write(File.ReadAllBytes(templates[rng.Next(templates.Length)]));
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
        {
            var entry = zip.GetEntry(xlsx ? "xl/sharedStrings.xml" : "word/document.xml");
            if (entry != null)
            {
                string xml;
                using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) xml = reader.ReadToEnd();
                entry.Delete();
                using var writer = new StreamWriter(zip.CreateEntry(entry.FullName).Open(), new UTF8Encoding(false));
                writer.Write(xml.Replace("{TEXT}", SecurityElement.Escape(text), StringComparison.Ordinal));
            }
        }
        return ms.ToArray();
    }

    /// <summary>Einfaches Word-Dokument (ein Absatz mit dem Text).</summary>
    public static byte[] Docx(string text) => Package(
        ("word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
            "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r>" +
            $"<w:t xml:space=\"preserve\">{SecurityElement.Escape(text)}</w:t></w:r></w:p></w:body></w:document>"));

    /// <summary>Einfache Excel-Mappe (eine Tabelle, der Text in A1).</summary>
    public static byte[] Xlsx(string text) => Package(
        ("xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
            "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            "<sheets><sheet name=\"Tabelle1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
        ("xl/_rels/workbook.xml.rels", null,
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" " +
            "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
        ("xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml",
            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\">" +
            $"<c r=\"A1\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(text)}</t></is></c></row></sheetData></worksheet>"));

    /// <summary>OOXML-Paket aus [Content_Types].xml, _rels/.rels (verweist auf den ersten Teil als Hauptteil) und den Teilen.</summary>
    private static byte[] Package(params (string Name, string? ContentType, string Xml)[] parts)
    {
        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n";
        var types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            string.Concat(parts.Where(p => p.ContentType != null).Select(p => $"<Override PartName=\"/{p.Name}\" ContentType=\"{p.ContentType}\"/>")) +
            "</Types>";
        var rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" " +
            $"Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"{parts[0].Name}\"/></Relationships>";
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, xml) in new[] { ("[Content_Types].xml", types), ("_rels/.rels", rels) }.Concat(parts.Select(p => (p.Name, p.Xml))))
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(Head + xml);
            }
        }
        return ms.ToArray();
    }
}
