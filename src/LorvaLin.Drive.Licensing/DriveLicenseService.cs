/*
 * Works out a user's effective license by combining signed license keys with a local trial period.
 * The constructor splits the embedded public keys into one main licensing service and one service
 * per edition that has its own keys, and all of them share a single key store and clock. Evaluate
 * asks the main service first and tries the edition services only when the main result is not
 * active. Map then turns the library status into the app's LicenseState, falling back to
 * TrialState when no usable license exists. One cached result per subject-and-tenant key spares
 * repeated checks, and Invalidate clears it.
 */
using System.Globalization;
using System.Linq;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Policy;
using ELNERIA.Licensing;
using ELNERIA.Licensing.Client;
using ELNERIA.Licensing.Client.Storage;
using ELNERIA.Licensing.Model;
using LicenseState = LorvaLin.Drive.Core.Licensing.LicenseState;
using LicenseStatus = ELNERIA.Licensing.Client.LicenseStatus;
using ModelLicenseState = ELNERIA.Licensing.Model.LicenseState;

namespace LorvaLin.Drive.Licensing;

/// <summary>
/// Per-user license for LorvaLin.Drive: UB.Licensing plus the trial period.
/// </summary>
public sealed class DriveLicenseService : ILicenseService, IDisposable
{
    public const string MigrationOption = "lorvalin.migrate";

    private readonly LicenseService _service;
    /// <summary>
    /// One entry per distinct edition parsed from the edition key map; several key ids naming the
    /// same edition share one service.
    /// </summary>
    private readonly IReadOnlyList<(LicenseEdition Edition, LicenseService Service)> _editionServices;
    private readonly TrialPeriod _trial;
    private readonly DriveLicenseOptions _options;
    /// <summary>
    /// German culture used for model names, trial dates and the raw diagnostics text.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Holds a single entry, so evaluating a different subject or tenant replaces the previous
    /// result.
    /// </summary>
    private (string Key, DateTimeOffset At, LicenseState State, LicenseStatus Raw)? _cache;
    /// <summary>
    /// Guards only reads and writes of _cache; the evaluation itself runs outside the lock, so
    /// concurrent callers may each evaluate, and the last one to finish fills the cache.
    /// </summary>
    private readonly Lock _gate = new();

    public DriveLicenseService(DriveLicenseOptions? options = null)
    {
        _options = options ?? new DriveLicenseOptions();

        var descriptor = _options.Descriptor ?? new ProductDescriptor
        {
            ProductCode = "lorvalin.drive",
            BuildDate = BuildInfo.BuildDate,
            PublicKeys = ProductKeys.All,
            RevokedKids = ProductKeys.Revoked,
            TrialKid = null, // Testzeitraum macht LorvaLin.Drive selbst
            NoticeDays = 14,
            GraceDays = 30,
            EditionRank = LicenseEditions.Rank,
        };
        // Keeps a caller-supplied descriptor from leaving EditionRank null.
        descriptor = descriptor with
        {
            EditionRank = descriptor.EditionRank ?? LicenseEditions.Rank,
        };
        var editionKids = _options.EditionKids ?? ProductKeys.EditionKids;

        var shared = _options.ServiceOptions ?? new LicenseServiceOptions();
        // The key store wraps the configured or Windows store together with a registry reader;
        // every service below gets this same instance through shared.
        KeyStore = new DriveLicenseKeyStore(
            shared.KeyStore ?? new WindowsLicenseKeyStore(LicenseLocations.For(descriptor.ProductCode)),
            _options.Registry ?? new WindowsRegistryReader());
        // ServiceOptions aus den Optionen, aber immer mit dem Drive-KeyStore
        shared = shared with { KeyStore = KeyStore, TimeProvider = _options.Time };

        // Die Hauptlizenz prüft nur die Schlüssel, die keiner Edition zugeordnet sind.
        _service = new LicenseService(
            descriptor with
            {
                PublicKeys = descriptor.PublicKeys.Where(k => !editionKids.ContainsKey(k.Kid)).ToList(),
            },
            shared);
        // Lizenzen für die Editionen mit eigenen Schlüsseln
        _editionServices = descriptor.PublicKeys.Where(k => editionKids.ContainsKey(k.Kid))
            .GroupBy(k => LicenseEditions.Parse(editionKids[k.Kid], out _))
            .Select(g => (g.Key, new LicenseService(descriptor with
            {
                PublicKeys = g.ToList(),
                TrialKid = null,
            }, shared)))
            .ToList();

        _trial = new TrialPeriod(_options.TrialStore ?? new WindowsTrialStore(), _options.Time);
    }

    public DriveLicenseKeyStore KeyStore { get; }

    /// <summary>Der zugrunde liegende LicenseService.</summary>
    public LicenseService Service => _service;

    public bool HasProductKeys => KeyCount > 0;

    /// <summary>
    /// The main and edition key filters are exact complements, so this equals the descriptor's
    /// total key count.
    /// </summary>
    public int KeyCount => _service.Descriptor.PublicKeys.Count
                           + _editionServices.Sum(e => e.Service.Descriptor.PublicKeys.Count);

    /// <summary>Einen Lizenzschlüssel prüfen; gehört er nicht zum Produkt, wird er gegen die
    /// Editions-Schlüssel geprüft.</summary>
    public LicenseStatus EvaluateKey(string key, BindingContext? binding = null)
    {
        // The main service sees only keys not assigned to an edition, so a key signed with an
        // edition key comes back Invalid with UnknownKid.
        var r = _service.EvaluateKey(key, binding);
        if (r.State != ModelLicenseState.Invalid || r.InvalidReason != InvalidReason.UnknownKid)
            return r;
        // Each edition service is tried in turn, and the first whose result is anything other than
        // an unknown key id is returned.
        foreach (var e in _editionServices)
        {
            var x = e.Service.EvaluateKey(key, binding);
            if (x.State != ModelLicenseState.Invalid || x.InvalidReason != InvalidReason.UnknownKid)
                return x;
        }
        // No service recognized the key id, so the main service's result is reported.
        return r;
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _cache = null;
        }
    }

    /// <summary>Effektiver Zustand für die Anzeige (Tenant: Subjekt, dann konfigurierter Tenant).</summary>
    public LicenseState Current(LicenseSubject? subject = null) => Evaluate(subject).State;

    public (LicenseState State, LicenseStatus Raw) Evaluate(LicenseSubject? subject)
    {
        // The tenant comes from the subject first and from the configured callback second, and it
        // may be null.
        var bound = subject?.TenantId ?? _options.ConfiguredTenant?.Invoke();
        var now = _options.Time.GetUtcNow();
        // Cache key example: subject key "k" with tenant "t" gives "k|t"; no subject and no tenant
        // gives "|".
        var key = (subject?.Key ?? "") + "|" + bound;
        lock (_gate)
        {
            // A hit needs the same key, an age below CacheDuration, and a clock not set back
            // behind the cached time.
            if (_cache is { } c && c.Key == key && now - c.At < _options.CacheDuration && now >= c.At)
                return (c.State, c.Raw);
        }

        var binding = new BindingContext { TenantId = bound };
        var raw = _service.Evaluate(binding);
        var state = Map(raw, subject, now);
        // Editions are consulted only when the main license is not Valid, Notice or Grace.
        if (!IsActive(raw.State))
        {
            // Eine Lizenz für eine Edition mit eigenem Schlüssel gilt, wenn sie besser abschneidet.
            foreach (var (edition, svc) in _editionServices)
            {
                var s = svc.Evaluate(binding);
                // A later edition replaces the current result only if it is strictly better: main
                // Missing (0), edition A Expired (4) replaces it, edition B Valid (5) replaces A,
                // and edition C Valid (5) is skipped.
                if (Quality(s.State) <= Quality(raw.State))
                    continue;
                raw = s;
                // The edition passed in makes Map treat the license as that edition whatever the
                // payload says.
                state = Map(s, subject, now, edition);
            }
        }

        lock (_gate)
        {
            _cache = (key, now, state, raw);
        }
        return (state, raw);
    }

    /// <summary>
    /// Notice and Grace still count as active, so they stop the edition search as Valid does.
    /// </summary>
    private static bool IsActive(ModelLicenseState s) => s is ModelLicenseState.Valid or ModelLicenseState.Notice or ModelLicenseState.Grace;

    /// <summary>Je größer, desto besser.</summary>
    private static int Quality(ModelLicenseState s) => s switch
    {
        ModelLicenseState.Valid or ModelLicenseState.Notice or ModelLicenseState.Grace => 5,
        ModelLicenseState.Expired or ModelLicenseState.BuildNotCovered or ModelLicenseState.ClockTampered => 4,
        ModelLicenseState.WrongBinding => 3,
        ModelLicenseState.WrongProduct => 2,
        ModelLicenseState.Invalid => 1,
        _ => 0,
    };

    /// <summary>
    /// Produces the displayed state: trial-based when no usable license is present, otherwise
    /// license-based with edition, features and dates.
    /// </summary>
    private LicenseState Map(LicenseStatus s, LicenseSubject? subject, DateTimeOffset now,
        LicenseEdition? boundEdition = null)
    {
        var p = s.Payload;

        // Eine vorhandene, aber nicht passende Lizenz zählt nicht; der Testzeitraum gilt als Zugabe.
        var noLicense = s.State is ModelLicenseState.WrongBinding or ModelLicenseState.WrongProduct or ModelLicenseState.Invalid;
        // The trial is read only on this path, so a present license never touches trial storage.
        if (s.State == ModelLicenseState.Missing || noLicense)
        {
            var t = _trial.Evaluate(_options.PersistTrial);
            var keyProblem = noLicense ? KeyProblemText(s) : null;
            var file = KeyStore.LicenseFileProblem;
            // Key and file problems are joined with a space so that both stay visible.
            if (file != null)
                keyProblem = keyProblem is null ? file : keyProblem + " " + file;
            var trial = TrialState(t, subject, keyProblem);
            // Missing always shows the trial state; a non-matching key shows it only while the
            // trial or its grace still runs.
            if (s.State == ModelLicenseState.Missing || t.Active || t.InGrace)
                return trial;
            // The trial is over and the key does not fit: WrongTenant when the payload is bound to
            // a tenant and the binding failed, otherwise Expired, with no features.
            return new LicenseState(
                s.State == ModelLicenseState.WrongBinding && p is { Binding.Type: BindingType.Tenant }
                    ? LorvaLin.Drive.Core.Licensing.LicenseStatus.WrongTenant
                    : LorvaLin.Drive.Core.Licensing.LicenseStatus.Expired,
                subject, [], null, s.MessageDe)
            {
                Customer = p?.Customer, LicenseId = p?.LicenseId, Revision = p?.Revision,
                Source = DriveLicenseKeyStore.ScopeText(s.Source),
                TrialStartedUtc = t.StartUtc, KeyProblem = keyProblem,
                Model = p is null ? null : LicenseStatus.GetModelName(p.Model, De),
            };
        }

        // Missing, WrongBinding, WrongProduct and Invalid were handled above; any other unlisted
        // state falls back to Expired.
        var status = s.State switch
        {
            ModelLicenseState.Valid => LorvaLin.Drive.Core.Licensing.LicenseStatus.Valid,
            ModelLicenseState.Notice => LorvaLin.Drive.Core.Licensing.LicenseStatus.Notice,
            ModelLicenseState.Grace => LorvaLin.Drive.Core.Licensing.LicenseStatus.Grace,
            ModelLicenseState.Expired => LorvaLin.Drive.Core.Licensing.LicenseStatus.Expired,
            ModelLicenseState.BuildNotCovered => LorvaLin.Drive.Core.Licensing.LicenseStatus.BuildNotCovered,
            ModelLicenseState.ClockTampered => LorvaLin.Drive.Core.Licensing.LicenseStatus.ClockTampered,
            _ => LorvaLin.Drive.Core.Licensing.LicenseStatus.Expired,
        };
        // Dates are widened to the end of their day, so the last licensed day counts in full.
        var validUntil = s.ValidUntil is { } d ? LicenseRules.EndOfDayUtc(d) : (DateTimeOffset?)null;
        var edition = LicenseEditions.Parse(p?.Edition, out var known);
        var ignored = new List<string>();
        // With an edition key, the signing key decides the edition, and a differing payload
        // edition is only reported as ignored.
        if (boundEdition is { } b)
        {
            if (!string.IsNullOrWhiteSpace(p?.Edition) && LicenseEditions.Parse(p!.Edition, out _) != b)
                ignored.Add($"Edition „{p!.Edition}“ (mit dem {LicenseEditions.DisplayName(b)}-Schlüssel signiert, gilt als {LicenseEditions.DisplayName(b)})");
            edition = b; // der Schlüssel, mit dem signiert wurde, bestimmt die Edition
        }
        else if (!known)
            ignored.Add($"Edition „{p!.Edition}“ (gilt als {LicenseEditions.DisplayName(edition)})");
        // Only the first feature flag per name is kept; an option's own end date wins over the
        // license end.
        var features = new List<FeatureFlag>();
        foreach (var o in p?.Options ?? [])
        {
            // Every option is rejected under an edition key, even a known one.
            if (boundEdition is { } bound)
                // Zusatzfunktionen gelten nicht mit einem Editions-Schlüssel.
                ignored.Add($"Zusatzfunktion „{o.Code}“ (nicht mit einer {LicenseEditions.DisplayName(bound)}-Lizenz)");
            else if (LicenseEditions.FeatureForOption(o.Code) is not { } name)
                // Unbekannte Zusatzfunktion
                ignored.Add($"Zusatzfunktion „{o.Code}“");
            else if (s.Has(o.Code) && features.All(f => f.Name != name))
                features.Add(new FeatureFlag(name, o.Until is { } du ? LicenseRules.EndOfDayUtc(du) : validUntil));
        }

        // DaysLeft is floored: 2.7 days remaining gives 2, and 0.3 days past the end gives -1.
        var state = new LicenseState(status, subject, features, validUntil, s.MessageDe)
        {
            DaysLeft = validUntil is { } vu ? (int)Math.Floor((vu - now).TotalDays) : null,
            GraceEndsUtc = s.GraceUntil is { } g ? LicenseRules.EndOfDayUtc(g) : null,
            Seats = s.Seats,
            LicenseId = s.LicenseId,
            Revision = s.Revision,
            Customer = s.Customer,
            Model = p is null ? null : LicenseStatus.GetModelName(p.Model, De)
                    + (string.IsNullOrWhiteSpace(s.Edition) && boundEdition is null
                        ? "" : ", " + LicenseEditions.DisplayName(edition)),
            Source = DriveLicenseKeyStore.ScopeText(s.Source),
            KeyProblem = KeyStore.LicenseFileProblem,
            Edition = edition,
            // Ignorierte Zusatzfunktionen und Edition-Hinweise sichtbar machen
            Ignored = ignored,
        };
        return state;
    }

    private static LicenseState TrialState(TrialPeriod.Result t, LicenseSubject? subject, string? problem)
    {
        // A set-back clock takes precedence over every other trial state.
        if (t.ClockTampered)
            return new LicenseState(LorvaLin.Drive.Core.Licensing.LicenseStatus.ClockTampered, subject, [],
                t.EndUtc, "Die Systemzeit ist gegenüber der zuletzt gesehenen Zeit um mehr als 48 Stunden zurückgestellt; der Testzeitraum kann nicht geprüft werden.")
            { DaysLeft = t.DaysLeft, TrialStartedUtc = t.StartUtc, Model = "Testzeitraum", Source = "automatisch", KeyProblem = problem };

        // Subtracting one second makes an end at local midnight show the previous day as the last
        // included day.
        var end = t.EndUtc.ToLocalTime().AddSeconds(-1).ToString("dd.MM.yyyy", De);
        var gend = t.GraceEndUtc.ToLocalTime().AddSeconds(-1).ToString("dd.MM.yyyy", De);
        // Active gives Trial; inactive but in grace gives TrialGrace; otherwise TrialExpired, each
        // with a German message that uses the singular when one day is left.
        var (st2, msg) = !t.Active
            ? (t.InGrace
                ? (LorvaLin.Drive.Core.Licensing.LicenseStatus.TrialGrace,
                    $"Der Testzeitraum ist am {end} abgelaufen. Schonfrist: noch {t.GraceDaysLeft} {(t.GraceDaysLeft == 1 ? "Tag" : "Tage")} (bis einschließlich {gend}) mit vollem Funktionsumfang. Danach können Dateien ohne Lizenz nur noch gelesen werden; ungesendete Änderungen werden immer hochgeladen.")
                : (LorvaLin.Drive.Core.Licensing.LicenseStatus.TrialExpired,
                    $"Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. Bitte wenden Sie sich an Ihre IT. Der Testzeitraum ist am {end} abgelaufen, die Schonfrist am {gend}. Bereits gespeicherte, ungesendete Änderungen werden weiter hochgeladen."))
            : (LorvaLin.Drive.Core.Licensing.LicenseStatus.Trial,
                $"Testzeitraum: noch {t.DaysLeft} {(t.DaysLeft == 1 ? "Tag" : "Tage")} (bis einschließlich {end}). Danach folgen 7 Tage Schonfrist; vorhandene Daten bleiben immer lesbar.");

        return new LicenseState(st2, subject, [], t.EndUtc, msg)
        {
            DaysLeft = t.DaysLeft,
            GraceEndsUtc = t.GraceEndUtc,
            TrialStartedUtc = t.StartUtc,
            Model = "Testzeitraum",
            Source = "automatisch",
            KeyProblem = problem,
        };
    }

    // Grund, warum die hinterlegte Lizenz hier nicht gilt, damit er sichtbar wird.
    private static string KeyProblemText(LicenseStatus s) => s.State switch
    {
        ModelLicenseState.WrongBinding =>
            "Der hinterlegte Lizenzschlüssel gilt nicht für diesen Tenant: " + s.MessageDe,
        ModelLicenseState.WrongProduct =>
            "Der hinterlegte Lizenzschlüssel gehört zu einem anderen Produkt.",
        _ => $"Der hinterlegte Lizenzschlüssel ist ungültig ({s.InvalidReason}): {s.MessageDe}",
    };

    /// <summary>Abschnitt für die Diagnose.</summary>
    public string DiagnosticsSection(LicenseSubject? subject = null)
    {
        // Goes through Evaluate, so it may use the cache and may also refill it.
        var (state, raw) = Evaluate(subject);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[LorvaLin.Drive – Benutzerlizenz]");
        // Invariant culture keeps the status and date lines stable; only the raw section below is
        // formatted in German.
        sb.AppendLine(CultureInfo.InvariantCulture, $"Zustand: {state.Status} – {state.StatusText}");
        sb.AppendLine("Meldung: " + state.Message);
        if (state.TrialStartedUtc is { } st)
            sb.AppendLine(CultureInfo.InvariantCulture, $"Testzeitraum seit: {st:yyyy-MM-dd} (Ablage {_trial.Store.Describe()})");
        if (state.KeyProblem != null)
            sb.AppendLine("Schlüsselproblem: " + state.KeyProblem);
        // Without embedded keys only the trial can apply, which the line states.
        sb.AppendLine("Prüfschlüssel eingebettet: " + (HasProductKeys ? $"ja ({KeyCount})" : "nein (nur Testzeitraum möglich)"));
        if (KeyStore.PolicyLicenseFile is { } file)
            sb.AppendLine("Lizenzdatei laut Richtlinie: " + file);
        sb.Append(raw.GetDiagnosticsSection(De));
        return sb.ToString();
    }

    public void Dispose()
    {
        // Each edition service is disposed as well as the main one.
        _service.Dispose();
        foreach (var (_, s) in _editionServices)
            s.Dispose();
    }
}

/// <summary>
/// Pairs a success flag with a message.
/// </summary>
public sealed record LicenseImportResult(bool Success, string Message);
