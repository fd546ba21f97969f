using System.Collections.ObjectModel;
using System.Windows.Input;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// Verbindung zu Microsoft 365: Client-ID und Tenant-ID der App-Registrierung und die Anmeldemethode
/// (computerbezogen), dazu „Anmeldung testen“ mit der Liste der erteilten Berechtigungen.
/// </summary>
public sealed class ConnectionPage : PageViewModel
{
    public const string WamWarningText =
        "Auf diesem Mehrbenutzer-Host ist der Windows-Kontomanager eingestellt; LorvaLin.Drive meldet sich hier trotzdem im Browser an";

    public ConnectionPage(MainViewModel main, MachineSettings m) : base(main, "Verbindung", "\uE71B")
    {
        ClientId = Text("ClientId", m.ClientId ?? "", m);
        TenantId = Text("TenantId", m.TenantId ?? "", m);
        var method = SettingCatalog.Find("LoginMethod")!;
        LoginMethod = new Setting<int>(method.Key, method.Label, (int)m.LoginMethod, Source(m.Sources, method.Key),
            v => SettingCatalog.ToJson(method, v));
        LoginMethods = method.Choices;
        TestCommand = new AsyncCommand(TestAsync);
        AdministratorCommand = new RelayCommand(Main.StartAsAdministrator, () => !Main.CanEditMachine);
        ResetCredentialsCommand = new AsyncCommand(ResetCredentialsAsync);
    }

    private static Setting<string> Text(string key, string value, MachineSettings m)
    {
        var d = SettingCatalog.Find(key)!;
        return new Setting<string>(d.Key, d.Label, value, Source(m.Sources, d.Key), v => SettingCatalog.ToJson(d, v));
    }

    public Setting<string> ClientId { get; }
    public Setting<string> TenantId { get; }

    /// <summary>Stelle in <see cref="LoginMethods"/> (Wert von <see cref="Core.Configuration.LoginMethod"/>).</summary>
    public Setting<int> LoginMethod { get; }
    public IReadOnlyList<string> LoginMethods { get; }

    public override IEnumerable<ISetting> Settings => [ClientId, TenantId, LoginMethod];

    public ObservableCollection<ScopeCheck> Scopes { get; } = [];

    public ICommand TestCommand { get; }
    public ICommand AdministratorCommand { get; }
    public ICommand ResetCredentialsCommand { get; }

    private async Task TestAsync()
    {
        Scopes.Clear();
        if (!Main.HasConnection(out var blocked))
        {
            Message = blocked;
            return;
        }
        Message = "Anmeldung wird geprüft …";
        try
        {
            var result = await Main.Checks().TestLoginAsync();
            foreach (var scope in result.Scopes) Scopes.Add(scope);
            var missing = result.Scopes.Where(s => !s.Granted).Select(s => s.Scope).ToList();
            Message = $"Angemeldet als {result.Upn}. "
                      + (missing.Count == 0 ? "Alle benötigten Berechtigungen sind erteilt." : "Es fehlen Berechtigungen: " + string.Join(", ", missing) + ".")
                      + (result.OtherScopes.Count > 0 ? " Weitere erteilte Berechtigungen: " + string.Join(", ", result.OtherScopes) + "." : "")
                      + (result.SharePointNote.Length > 0 ? " " + result.SharePointNote : "");
        }
        catch (Exception e)
        {
            Message = "Anmeldung nicht möglich: " + e.Message;
        }
    }

    private async Task ResetCredentialsAsync()
    {
        Message = await AgentClient.ResetCredentialsAsync() switch
        {
            null => "Der Agent läuft nicht; die gespeicherte Anmeldung wurde nicht zurückgesetzt.",
            "" => "Die gespeicherte Anmeldung wurde zurückgesetzt; der Agent fragt beim nächsten Zugriff nach der Anmeldung.",
            var error => "Zurücksetzen nicht möglich: " + error,
        };
    }
}
