/*
 * Shows the license that applies to the signed-in user and imports a license key into the user or
 * machine scope. Refresh opens a short-lived DriveLicenseService, reads the local state and any
 * group-policy key or file, then fills the texts either from the running agent's LicenseDto or,
 * when none is passed, from that local check. ApplyEdition runs on every refresh and sets the
 * limited-edition texts, the offer links and the list of drives that may be made writable.
 * ImportAsync checks the key and the rights, imports through a fresh service, asks the agent to
 * reload, and then shows the local state again. Each command that needs the license service
 * creates its own through NewService and disposes it before returning.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Licensing;
using ELNERIA.Licensing.Client.Storage;
using Microsoft.Win32;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// Die Seite „Lizenz“: der aktuelle Zustand und das Einspielen eines Lizenzschlüssels — in den Benutzer- oder
/// den Computer-Bereich. Die Seite zeigt, welche Lizenz der angemeldete Benutzer bekommt, und dass eine
/// Gruppenrichtlinie sie überstimmen kann.
/// </summary>
public sealed class LicensePage : PageViewModel
{
    /// <summary>
    /// One selectable drive in the limited edition. Only IsChecked can change and raise change
    /// notifications; a null reason is stored as an empty string so the view can bind to it without
    /// null checks.
    /// </summary>
    public sealed class WritableChoice : ObservableObject
    {
        private bool _isChecked;

        public WritableChoice(string letter, string name, string identity, bool isChecked, string? reason)
        {
            _isChecked = isChecked;
            Letter = letter;
            Name = name;
            Identity = identity;
            Reason = reason ?? "";
        }

        public string Letter { get; }
        public string Name { get; }
        public string Identity { get; }
        public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
        public string Reason { get; }
    }

    /// <summary>
    /// The two URLs are set by ApplyEdition and read by UpgradeCommand and RequestCommand; while
    /// they are null, Open does nothing.
    /// </summary>
    private bool _isLimited;
    private string? _upgradeUrl;
    private string? _requestUrl;

    /// <summary>
    /// Rebuilt by ApplyEdition only when the agent's drive list differs from what is shown, and
    /// read by SaveWritableAsync.
    /// </summary>
    public ObservableCollection<WritableChoice> WritableChoices { get; } = new();

    /// <summary>
    /// The closing Refresh(null) fills the page from the local check, because no agent data has
    /// been passed yet. ImportForAllCommand is only enabled when Main.CanEditMachine is true;
    /// ImportAsync checks this again because the command can still be run while the rights are
    /// missing.
    /// </summary>
    public LicensePage(MainViewModel main, IRegistryReader registry) : base(main, "Lizenz", "\uE8D7")
    {
        Registry = registry;
        ImportFileCommand = new RelayCommand(ImportFile);
        ImportForAllCommand = new AsyncCommand(() => ImportAsync(LicenseScope.Machine), () => Main.CanEditMachine);
        ImportForMeCommand = new AsyncCommand(() => ImportAsync(LicenseScope.User));
        RefreshCommand = new RelayCommand(() => Refresh(Main.AgentLicense));
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
        SaveWritableCommand = new AsyncCommand(SaveWritableAsync);
        UpgradeCommand = new RelayCommand(() => Open(_upgradeUrl));
        RequestCommand = new RelayCommand(() => Open(_requestUrl));
        CopyTenantCommand = new RelayCommand(CopyTenant);
        Refresh(null);
    }

    public bool IsLimited { get => _isLimited; private set => SetProperty(ref _isLimited, value); }
    public string EditionText { get => _editionText; private set => SetProperty(ref _editionText, value); }
    public string EditionLimits { get => _editionLimits; private set => SetProperty(ref _editionLimits, value); }
    public string SupportNote { get => _supportNote; private set => SetProperty(ref _supportNote, value); }
    /// <summary>
    /// HasOffer is computed from OfferText, so the setter raises its change as well; otherwise the
    /// view would keep showing or hiding the offer based on the old text.
    /// </summary>
    public string OfferText { get => _offerText; private set { SetProperty(ref _offerText, value); OnPropertyChanged(nameof(HasOffer)); } }
    public bool HasOffer => OfferText.Length > 0;
    public string UpgradeText => "Standard anfragen …";
    public ICommand SaveWritableCommand { get; }
    public ICommand UpgradeCommand { get; }
    public ICommand RequestCommand { get; }
    public ICommand CopyTenantCommand { get; }

    private void ApplyEdition(LicenseDto? agent)
    {
        // The page counts as limited exactly when the agent reports a LimitedEdition, so a null
        // agent also clears it.
        IsLimited = agent?.LimitedEdition is not null;
        _upgradeUrl = agent?.UpgradeUrl;
        _requestUrl = agent?.RequestUrl;
        OfferText = agent?.OfferText ?? "";
        // Without a limited edition, all edition texts are emptied and the drive list is cleared,
        // so nothing from an earlier agent state stays visible.
        if (agent?.LimitedEdition is null)
        {
            EditionText = EditionLimits = SupportNote = "";
            WritableChoices.Clear();
            return;
        }
        // With LimitedEdition "Free" and a null EditionSummary, the text is "Edition: Free"; a
        // summary is appended after " – ".
        EditionText = "Edition: " + agent.LimitedEdition + (agent.EditionSummary is null ? "" : " – " + agent.EditionSummary);
        EditionLimits = "Grenzen: " + agent.EditionLimits;
        SupportNote = agent.SupportNote ?? "";

        // Only drives marked Selectable are offered, and a colon is added to the letter, so "D" is
        // shown as "D:".
        var desired = agent.EditionDrives.Where(d => d.Selectable)
            .Select(d => new WritableChoice(d.Letter + ":", d.Name, d.Identity, d.Chosen, d.Reason)).ToList();
        // The (identity, checked) pairs are compared in order. When they match, the existing
        // objects stay in place and the list is not reset. When they differ, for example because
        // the user ticked a box without saving, the list is replaced with the agent's state.
        if (!desired.Select(c => (c.Identity, c.IsChecked)).SequenceEqual(WritableChoices.Select(c => (c.Identity, c.IsChecked))))
        {
            WritableChoices.Clear();
            foreach (var choice in desired) WritableChoices.Add(choice);
        }
    }

    /// <summary>
    /// The identities of the ticked drives are sent to the agent. More than three are refused here,
    /// before the agent is contacted.
    /// </summary>
    private async Task SaveWritableAsync()
    {
        var selection = WritableChoices.Where(c => c.IsChecked).Select(c => c.Identity).ToList();
        if (selection.Count > 3)
        {
            Message = "Bitte höchstens 3 Laufwerke wählen.";
            return;
        }
        var error = await AgentClient.SetEditionWritableAsync(selection);
        // A null result is shown as "agent not reachable"; any other returned text is shown
        // unchanged.
        Message = error ?? "Der Agent ist nicht erreichbar; die Auswahl wurde nicht gespeichert.";
    }

    /// <summary>
    /// The URL is handed to the shell, so the system's default handler opens it. The process handle
    /// is released at once, and a Win32Exception is reported in Message instead of being thrown.
    /// </summary>
    private void Open(string? url)
    {
        if (url is null) return;
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            System.Diagnostics.Process.Start(info)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Message = "Der Browser konnte nicht geöffnet werden: " + e.Message;
        }
    }

    private void CopyTenant()
    {
        // The tenant comes from the effective machine configuration; a blank value shows a hint
        // that points to the connection page.
        var tenant = Main.Effective.Machine.TenantId;
        if (string.IsNullOrWhiteSpace(tenant))
        {
            Message = "Es ist keine Tenant-ID eingestellt (Seite „Verbindung“).";
            return;
        }
        try
        {
            Clipboard.SetText(tenant);
            Message = "Tenant-ID in die Zwischenablage kopiert.";
        }
        catch (COMException)
        {
            Message = "Die Zwischenablage ist gerade belegt; bitte erneut versuchen.";
        }
    }

    public IRegistryReader Registry { get; }

    public string KeyInput { get => _key; set => SetProperty(ref _key, value); }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public string Details { get => _details; private set => SetProperty(ref _details, value); }

    public string PolicyNote { get => _policyNote; private set { SetProperty(ref _policyNote, value); OnPropertyChanged(nameof(HasPolicyNote)); } }

    public bool HasPolicyNote => PolicyNote.Length > 0;

    public string Problem { get => _problem; private set { SetProperty(ref _problem, value); OnPropertyChanged(nameof(HasProblem)); } }

    public bool HasProblem => Problem.Length > 0;

    public ICommand ImportFileCommand { get; }

    public ICommand ImportForAllCommand { get; }

    public ICommand ImportForMeCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand CopyDiagnosticsCommand { get; }

    private string _key = "";
    private string _statusText = "";
    private string _details = "";
    private string _policyNote = "";
    private string _problem = "";
    private string _editionText = "";
    private string _editionLimits = "";
    private string _supportNote = "";
    private string _offerText = "";

    /// <summary>
    /// Each call returns a new service that the caller must dispose. ConfiguredTenant is a lambda,
    /// so the tenant is read when the service asks for it, not when the service is created.
    /// </summary>
    private DriveLicenseService NewService() => new(new DriveLicenseOptions
    {
        Registry = Registry,
        ConfiguredTenant = () => Main.Effective.Machine.TenantId,
        PersistTrial = false,
        CacheDuration = TimeSpan.Zero
    });

    /// <summary>Stellt den Zustand neu dar; der lesende Dienst wird sofort geöffnet und verworfen.</summary>
    public void Refresh(LicenseDto? agent)
    {
        LicenseState current;
        string probeNote;
        // The state, the probe note and the policy details are taken inside the using block, so
        // nothing reads the service after it has been disposed.
        using (var service = NewService())
        {
            current = service.Current();
            // When the service has no product keys, this note is appended to Problem on both
            // display paths.
            probeNote = service.HasProductKeys ? ""
                : " In dieser Version ist noch kein Prüfschlüssel eingebettet; Lizenzschlüssel werden erst mit der freigegebenen Version 60.0 erkannt.";
            var policyFile = service.KeyStore.PolicyLicenseFile;
            // A key value that is empty or contains only whitespace counts as not set by policy.
            var policyKey = Registry.GetValue(SettingsHive.LocalMachine, "SOFTWARE\\Policies\\dorsaria\\LorvaLin.Drive", "LicenseKey") as string;
            var keyFromPolicy = policyKey is not null && policyKey.Trim().Length > 0;
            // The note names the policy key, the policy file, or both joined with " und ", and it
            // is empty when neither is present.
            PolicyNote = keyFromPolicy || policyFile is not null
                ? "Von der Organisation festgelegt (Gruppenrichtlinie „Lizenz“): "
                  + (keyFromPolicy ? "Lizenzschlüssel" : "")
                  + (keyFromPolicy && policyFile is not null ? " und " : "")
                  + (policyFile is not null ? "Lizenzdatei " + policyFile : "")
                  + ". Ein hier importierter Schlüssel gilt nur, wenn er eine höhere Revision derselben Lizenz ist."
                : "";
        }

        var de = CultureInfo.GetCultureInfo("de-DE");
        // The end time is converted to local time and one second is subtracted before it is
        // formatted. An end at 00:00 local time therefore shows the previous day, which fits the
        // "up to and including" labels. A null value shows "–".
        string? Date(DateTime? utc) => utc is { } time ? time.ToLocalTime().AddSeconds(-1).ToString("dd.MM.yyyy", de) : "–";

        ApplyEdition(agent);

        // Agent data takes precedence over the local check. On this path the local state only
        // contributes the policy note and the probe note.
        if (agent is not null)
        {
            StatusText = agent.StatusText + " – " + agent.Message;
            var d2 = Environment.NewLine;
            var lines = new[]
            {
                agent.Customer is null ? null : "Lizenznehmer: " + agent.Customer,
                agent.Model is null ? null : "Modell: " + agent.Model,
                agent.LicenseId is null ? null : "Lizenz-ID: " + agent.LicenseId,
                agent.Seats is { } s ? $"Named User: {s}" : null,
                agent.ExpiresUtc is { } x ? "Gültig bis einschließlich: " + Date(x) : null,
                agent.GraceEndsUtc is { } y ? "Schonfrist bis einschließlich: " + Date(y) : null,
                agent.Features.Count > 0 ? "Zusatzfunktionen: " + string.Join(", ", agent.Features) : null,
                agent.Ignored.Count > 0 ? IgnoredText(agent.Ignored) : null,
                agent.Source is null ? null : "Quelle: " + agent.Source,
                agent.HeldBackDrives.Count > 0 ? "Wegen der Lizenz nicht eingebunden: " + string.Join(", ", agent.HeldBackDrives) : null,
                "Stand des laufenden Agents (Lizenz des angemeldeten Benutzers)."
            };
            // Entries whose field is missing are null and are dropped, so the details contain only
            // the lines that have values, one per line.
            Details = string.Join(d2, lines.Where(x => x is not null));
            Problem = agent.KeyProblem + probeNote;
            return;
        }

        // Local path: unlike the agent path, it adds the revision after the license ID and the
        // trial start date, and it has no grace-period or held-back-drive lines.
        StatusText = current.StatusText + " – " + current.Message;
        var d = Environment.NewLine;
        string?[] lines2 =
        {
            current.Customer is null ? null : "Lizenznehmer: " + current.Customer,
            current.Model is null ? null : "Modell: " + current.Model,
            current.LicenseId.HasValue
                ? "Lizenz-ID: " + current.LicenseId.Value.ToString("D") + (current.Revision.HasValue ? $", Revision {current.Revision}" : "") : null,
            current.Seats.HasValue ? $"Named User: {current.Seats}" : null,
            current.ExpiresUtc.HasValue ? "Gültig bis einschließlich: " + Date(current.ExpiresUtc.Value.UtcDateTime) : null,
            current.TrialStartedUtc.HasValue ? "Testzeitraum seit: " + current.TrialStartedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy", de) : null,
            current.Ignored.Count > 0 ? IgnoredText(current.Ignored) : null,
            current.Source is null ? null : "Quelle: " + current.Source,
            "Prüfung auf diesem Computer mit der Tenant-ID aus der Konfiguration (der Agent läuft nicht)."
        };
        Details = string.Join(d, lines2.Where(x => x is not null));
        Problem = current.KeyProblem + probeNote;
    }

    private static string IgnoredText(IReadOnlyList<string> ignored)
        => "Von dieser Version ignoriert (Angaben aus einer neueren Lizenz): " + string.Join(", ", ignored);

    /// <summary>
    /// Only fills KeyInput from the chosen file and does not import it; the user must still choose
    /// a scope. Read and access errors are shown in Message.
    /// </summary>
    private void ImportFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Lizenzdatei öffnen",
            Filter = "Lizenzdatei (*.ubl;*.txt;*.reg)|*.ubl;*.txt;*.reg|Alle Dateien (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var text = LicenseImport.ReadKeyFile(dialog.FileName);
            if (text is null)
            {
                Message = "In der Datei wurde kein Lizenzschlüssel gefunden (er beginnt mit „UBL1.“).";
                return;
            }
            KeyInput = text;
            Message = "Lizenzschlüssel aus der Datei übernommen. Bitte „Für alle Benutzer speichern“ oder „Nur für mich speichern“ wählen.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = "Die Datei ist nicht lesbar: " + e.Message;
        }
    }

    /// <summary>
    /// The key is extracted from the input first, and the machine scope is checked again against
    /// the current rights. The import runs on a fresh service that is disposed before the agent is
    /// contacted.
    /// </summary>
    private async Task ImportAsync(LicenseScope scope)
    {
        var text = DriveLicenseKeyStore.ExtractKey(KeyInput);
        if (text is null)
        {
            Message = "Bitte zuerst einen Lizenzschlüssel einfügen oder eine Lizenzdatei öffnen (der Schlüssel beginnt mit „UBL1.“).";
            return;
        }
        if (scope == LicenseScope.Machine && !Main.CanEditMachine)
        {
            Message = ForAllHint;
            return;
        }
        DriveLicenseService service;
        using (service = NewService())
        {
            var result = LicenseImport.Import(service, text, scope, Main.Effective.Machine.TenantId);
            Message = result.Message;
            // When the import fails, the method returns here, so the input stays in place for
            // correction and the agent is not asked to reload.
            if (!result.Success) return;
        }

        KeyInput = "";
        // Der Agent soll den neuen Stand sofort übernehmen (sein parallele Prüfung kennt sonst noch den alten):
        await AgentClient.ReloadAsync();
        // After the reload, the page shows the local check, because no agent data is passed.
        Refresh(null);
    }

    /// <summary>
    /// Empty for administrators, so ImportAsync shows this hint only when the machine scope is
    /// refused.
    /// </summary>
    public string ForAllHint => Main.CanEditMachine ? "" :
        "Für alle Benutzer speichert nur ein Administrator (Seite „Verbindung“ › „Als Administrator bearbeiten …“, " +
        "Gruppenrichtlinie oder bei der Installation mit LICENSEFILE). Ohne Administratorrechte: „Nur für mich speichern“.";

    private void CopyDiagnostics()
    {
        // The service lives until the method ends, so it is disposed after the clipboard attempt,
        // whether that attempt succeeds or fails.
        using var diagnostics = NewService();
        try
        {
            Clipboard.SetText(diagnostics.DiagnosticsSection());
            Message = "Lizenzangaben für den Support in die Zwischenablage kopiert (ohne Lizenzschlüssel).";
        }
        catch (COMException)
        {
            Message = "Die Zwischenablage ist gerade belegt; bitte erneut versuchen.";
        }
    }
}
