/*
 * Maps each login method to German display text; LoginMethodRules.EffectiveText reuses these names
 * and adds a note when a shared host overrides the method.
 */
namespace LorvaLin.Drive.Core.Configuration;

/// <summary>Anzeige-Übersetzung der Anmeldeverfahren für die deutsche Oberfläche.</summary>
public static class LoginMethodText
{
    /// <summary>
    /// Automatisch and any unlisted value take the default arm.
    /// </summary>
    public static string DisplayName(LoginMethod method) => method switch
    {
        LoginMethod.NurBrowser => "Nur Browser",
        LoginMethod.NurWam => "Windows-Kontomanager ohne Browser-Rückfall (früherer Wert „Nur WAM“)",
        LoginMethod.WamMitRueckfall => "Windows-Kontomanager (nur Arbeitsplatzrechner mit einem Benutzer)",
        _ => "Automatisch (Mehrbenutzer-Host: Browser, sonst Windows-Kontomanager)",
    };
}
