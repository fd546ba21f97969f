using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using LorvaLin.Drive.AdminKit.LicenseUsage;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;
using Microsoft.Data.Sqlite;
using Microsoft.Identity.Client;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Dialoge, Speicherort der Berichte, Maschineneinstellungen und einheitliche Fehlerbehandlung.
/// </summary>
internal static class Ui
{
    public const string Caption = "LorvaLin.Drive Admin-Kit";

    private static string? _reportDirectory;
    private static MachineSettings? _machine;
    private static LicenseUsageSettings? _licenseUsage;

    public static bool Silent { get; set; }

    public static void Error(string message)
    {
        if (!Silent) MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public static void Info(string message)
    {
        if (!Silent) MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static bool Confirm(string message) =>
        !Silent && MessageBox.Show(message, Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>Datei oder Ordner mit dem zugeordneten Programm öffnen, also den Bericht im Browser.</summary>
    public static void Open(string? path)
    {
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path))) return;
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Ordner der Berichte.</summary>
    public static string ReportDirectory => _reportDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Caption);

    /// <summary>
    /// Einstellungen der Lizenznutzung, beim ersten Zugriff gelesen und danach behalten.
    /// Ohne Dialoge die Vorgaben, sonst aus der Registrierung.
    /// </summary>
    public static LicenseUsageSettings LicenseUsage
    {
        get => _licenseUsage ??= (Silent
            ? new LicenseUsageSettings()
            : LicenseUsageSettings.Read(new WindowsRegistryReader()));
        set => _licenseUsage = value;
    }

    /// <summary>
    /// Von <see cref="ScreenshotMode"/>: nichts am Nutzer lesen, sondern fest
    /// vorgegebene Maschineneinstellungen und das Testverzeichnis.
    /// </summary>
    internal static void UseDemo(MachineSettings machine, string reportDirectory)
    {
        _machine = machine;
        _reportDirectory = reportDirectory;
        Silent = true;
    }

    /// <summary>
    /// Maschineneinstellungen aus der Richtlinie, einmal gelesen;
    /// bei einem Lesefehler die Vorgaben.
    /// </summary>
    public static MachineSettings Machine
    {
        get
        {
            if (_machine is not null) return _machine;
            try
            {
                var loader = new ConfigurationLoader(new WindowsRegistryReader());
                _machine = loader.Load().Machine;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _machine = new MachineSettings();
            }
            return _machine;
        }
    }

    /// <summary>
    /// Einheitliche Fehlerbehandlung fürs Admin-Kit.
    /// </summary>
    public static async Task Run(Func<Task> action, Action<string>? onError = null)
    {
        try
        {
            await action();
        }
        catch (LoginRequiredException ex)
        {
            onError?.Invoke(ex.Message);
            Error(ex.Message + "\n\nKachel „Anmeldung“ verwenden.");
        }
        catch (OperationCanceledException)
        {
            onError?.Invoke("Abgebrochen.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                 or ArgumentException or TimeoutException or HttpRequestException
                                 or MsalException or FormatException or LicenseUsageException or SqliteException)
        {
            onError?.Invoke(ex.Message);
            Error(ex.Message);
        }
    }
}
