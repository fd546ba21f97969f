using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.Policy;

/// <summary>
/// Einstellungen zu den Editionen: ob nach dem Testzeitraum die kostenlose Express-Lizenz angeboten wird
/// (Wert ExpressOfferEnabled der Richtlinie, sonst der Installation) und die Adressen für Anfrage,
/// Umstieg auf Standard und Dokumentation.
/// </summary>
public sealed record EditionSettings
{
    /// <summary>Express-Lizenz nach Ende des Testzeitraums anbieten (nur mit ExpressOfferEnabled = 1).</summary>
    public bool OfferEnabled { get; init; }

    /// <summary>Adresse zum Anfordern der Express-Lizenz bzw. zum Verlängern.</summary>
    public string RequestUrl { get; init; } = "https://www.hersteller.example/drive-express/";

    /// <summary>Adresse für die Anfrage der Edition Standard.</summary>
    public string UpgradeUrl { get; init; } = "https://www.hersteller.example/drive/";

    /// <summary>Dokumentation der eingeschränkten Editionen (ohne Herstellersupport).</summary>
    public string DocsUrl { get; init; } = "https://www.hersteller.example/drive/";

    public static EditionSettings Read(IRegistryReader registry)
    {
        var offer = registry.GetValue(SettingsHive.LocalMachine, ProductInfo.PolicyKeyPath, "ExpressOfferEnabled")
                    ?? registry.GetValue(SettingsHive.LocalMachine, ProductInfo.MachineKeyPath, "ExpressOfferEnabled");
        return new EditionSettings { OfferEnabled = offer is int enabled && enabled == 1 };
    }
}
