namespace LorvaLin.Drive.Stresstest;

/// <summary>Erwarteter Endstand einer Datei (das kanonische Wörterbuch).</summary>
internal sealed class ExpectedFile
{
    public required string Sha256 { get; set; }
    public required string QuickXor { get; set; }
    public long Size { get; set; }

    /// <summary>Schattenkopie des Erwartungsstands (Vergleichsanker), sonst null.</summary>
    public string? Shadow { get; set; }

    /// <summary>Office-Format (.docx/.xlsx/.pptx …): Abweichungen nur in Paketteilen gelten als gleichwertig.</summary>
    public bool OpenXml { get; set; }
}
