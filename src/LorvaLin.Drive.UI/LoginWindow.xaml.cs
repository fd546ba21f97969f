/*
 * Runs interactive sign-in through MsalTokenProvider, either via WAM or the system browser
 * depending on the login method. The constructor shows a hint chosen from the effective method and
 * the workplace-join policy. The click handler disables the button and signs in, then checks that
 * the token cache file exists. It sends each outcome to the service as a fire-and-forget
 * "severity|operation|text" report. Succeeded becomes true only after a completed sign-in.
 */
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.SharePoint;
using Microsoft.Identity.Client;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace LorvaLin.Drive.UI;

/// <summary>Fenster für die interaktive Anmeldung über WAM oder den Systembrowser.</summary>
public partial class LoginWindow
{
    private readonly string _clientId;
    private readonly string _tenantId;
    private readonly LoginMethod _method;

    public LoginWindow(string clientId, string tenantId, LoginMethod method = LoginMethod.Automatisch)
    {
        _clientId = clientId;
        _tenantId = tenantId;
        _method = method;
        InitializeComponent();
        // In browser-only mode only the browser hint is shown; otherwise the hint about declining
        // device management appears unless workplace join is blocked.
        if (LoginMethodRules.Effective(method) == LoginMethod.NurBrowser)
        {
            ShowInfo("Die Anmeldung öffnet Ihren Browser. Melden Sie sich dort an und kehren Sie danach hierher zurück.");
            return;
        }
        if (!LoginMethodRules.WorkplaceJoinBlocked())
        {
            ShowInfo("Falls Windows anbietet, „bei allen Apps angemeldet zu bleiben“ bzw. „der Organisation die Verwaltung des Geräts zu erlauben“: Wählen Sie „Nein, nur bei dieser App anmelden“.");
        }
    }

    public bool Succeeded { get; private set; }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // The handle is read once and captured by value, so the provider always parents its
            // prompts to this window.
            var hwnd = new WindowInteropHelper(this).Handle;
            var provider = new MsalTokenProvider(_clientId, _tenantId, () => hwnd, _method);
            // Dispatcher.Invoke lets the fallback event be raised from any thread; the service
            // report is not awaited.
            provider.Fallback += f =>
            {
                Dispatcher.Invoke(() =>
                    ShowInfo("Die Windows-Anmeldung ist in dieser Sitzung nicht verfügbar. Die Anmeldung öffnet jetzt Ihren Browser; melden Sie sich dort an und kehren Sie danach hierher zurück."));
                _ = ReportAsync(f);
            };
            var account = await provider.SignInInteractiveAsync(hwnd, CancellationToken.None);
            // Set before the cache check, so a sign-in without a cache file still counts as
            // success but is reported with severity Error.
            Succeeded = true;
            var exists = System.IO.File.Exists(provider.CacheFile);
            var severity = exists ? "Info" : "Error";
            var operation = "Interaktive Anmeldung " + (exists ? "OK" : "ohne Cache-Datei");
            _ = ReportAsync(severity, operation,
                $"Angemeldet über {(provider.UsesBrowser ? "Systembrowser" : "WAM")}; Token-Cache {provider.CacheFile} {(exists ? "vorhanden" : "FEHLT – der Agent kann nicht still anmelden")}.");
            _ = MessageBox.Show(this, $"Angemeldet als {account}. Die Laufwerke werden jetzt eingebunden.", "LorvaLin.Drive",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            // User cancellation is matched by its error code and reported as a Warning instead of
            // a failure.
            ShowError("Die Anmeldung wurde abgebrochen.");
            _ = ReportAsync("Warning", "Interaktive Anmeldung abgebrochen",
                $"Fehlercode {ex.ErrorCode}, Korrelations-ID {ex.CorrelationId}.");
        }
        catch (Exception ex)
        {
            ShowError("Die Anmeldung ist fehlgeschlagen: " + ex.Message);
            // For non-MSAL exceptions the type name serves as the code and the correlation id
            // stays empty.
            var code = (ex as MsalException)?.ErrorCode ?? ex.GetType().Name;
            var correlation = (ex as MsalException)?.CorrelationId;
            // Only the trimmed first line of the message is sent, cut at 300 characters; for
            // example, a 500-character first line is sent as its first 300.
            var first = ex.Message.Split('\n')[0].Trim();
            var severity = "Error";
            var operation = "Interaktive Anmeldung fehlgeschlagen";
            _ = ReportAsync(severity, operation,
                $"Fehlercode {code}, Korrelations-ID {correlation}: {(first.Length > 300 ? first[..300] : first)}");
        }
        finally
        {
            // Runs on every path, including success after Close.
            SignInButton.IsEnabled = true;
        }
    }

    /// <summary>Meldet dem Dienst, dass die Anmeldung auf eine Ersatzart ausweicht.</summary>
    private static Task ReportAsync(LoginFallback f) => ReportAsync("Warning", "Anmeldung", "Tray-Programm, " + f.Text);

    /// <summary>Schickt eine Protokollzeile an den Dienst; Fehler beim Senden werden ignoriert.</summary>
    private static async Task ReportAsync(string severity, string operation, string text)
    {
        try
        {
            // Severity, operation and text are joined with '|'; the reply is discarded and any
            // send error or 5-second timeout is caught, so reporting never affects the dialog.
            _ = await PipeClient.SendAsync(new AgentRequest(AgentCommand.UiReport)
            {
                Text = $"{severity}|{operation}|{text}"
            }, TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
            // Protokolleintrag ist nicht gelungen.
        }
    }

    private void ShowInfo(string text)
    {
        InfoText.Text = text;
        InfoText.Visibility = Visibility.Visible;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closing here leaves Succeeded false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
