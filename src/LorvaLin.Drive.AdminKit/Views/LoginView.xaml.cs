/*
 * Lets an administrator sign in to Microsoft Graph interactively with a client ID and tenant ID,
 * prefilled from Ui.Machine, and sign out again, showing the outcome in ResultText.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.AdminKit.Views;

/// <summary>Interaktive Anmeldung an Microsoft Graph und Abmeldung.</summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        ClientBox.Text = Ui.Machine.ClientId ?? "";
        TenantBox.Text = Ui.Machine.TenantId ?? "";
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only IDs are rejected before any AdminAuth is created.
        if (string.IsNullOrWhiteSpace(ClientBox.Text) || string.IsNullOrWhiteSpace(TenantBox.Text))
        { Ui.Error("Client-ID und Tenant-ID angeben."); return; }
        // Ui.Run gets the sign-in work and a callback that writes any message Ui.Run passes back
        // into ResultText.
        await Ui.Run(async () =>
        {
            var auth = new AdminAuth(ClientBox.Text.Trim(), TenantBox.Text.Trim()) { Interactive = true };
            // The Graph token request comes first; Account is read only after it completes.
            await auth.TokenAsync("https://graph.microsoft.com");
            ResultText.Text = "Angemeldet als " + auth.Account + ".";
        }, msg => ResultText.Text = msg);
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The number returned by SignOut is shown as the count of deleted cache files.
        ResultText.Text = $"{AdminAuth.SignOut()} Cache-Dateien gelöscht.";
    }
}
