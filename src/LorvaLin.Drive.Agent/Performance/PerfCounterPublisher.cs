/*
 * Registers the catalog's counters with Windows and writes their values, with one counter set
 * instance per drive name. TryCreate must run first: it checks the provider's registry key, builds
 * the CounterSet, and returns null instead of throwing when a step fails. Publish creates
 * instances lazily and copies raw and base values by counter Id. The first failure in Publish sets
 * a flag that silences all later writes, and State reports that flag.
 */
using System.Diagnostics.PerformanceData;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Agent.Performance;

/// <summary>
/// Veröffentlicht die im Katalog beschriebenen Messwerte als Leistungsindikatoren:
/// eine Kategorie <c>LorvaLin.Drive</c> mit einer Instanz je eingebundenem Laufwerk.
/// </summary>
public sealed class PerfCounterPublisher : IDisposable
{
    private readonly CounterSet _set;
    private readonly IActivityLog _log;
    /// <summary>
    /// Keys are compared ordinally, so drive names that differ only in case get separate instances.
    /// </summary>
    private readonly Dictionary<string, CounterSetInstance> _instances = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by the first exception in Publish and never cleared, so Publish does nothing for the
    /// rest of the process lifetime.
    /// </summary>
    private bool _failed;

    private PerfCounterPublisher(CounterSet set, IActivityLog log)
    {
        _set = set;
        _log = log;
    }

    /// <summary>
    /// Legt die Kategorie an, wenn sie registriert ist (install.cmd); sonst
    /// <c>null</c> und eine Protokollzeile.
    /// </summary>
    public static PerfCounterPublisher? TryCreate(IActivityLog log)
    {
        // This check runs outside the try block. IsRegistered maps access and I/O errors to false,
        // and any other exception it lets through reaches the caller.
        if (!IsRegistered())
        {
            log.Write(new LogEntry
            {
                Category = LogCategory.AgentLifecycle,
                Severity = LogSeverity.Warning,
                Operation = "Leistungsindikatoren",
                Result = "Nicht registriert",
                Message = "Die Kategorie „LorvaLin.Drive“ ist nicht registriert (Installation mit " +
                          "install.cmd wiederholen). Messwerte stehen weiter im Tray " +
                          "und als .NET-Metriken zur Verfügung."
            });
            return null;
        }

        try
        {
            var set = new CounterSet(PerfCounterCatalog.ProviderGuid, PerfCounterCatalog.CounterSetGuid,
                CounterSetInstanceType.MultipleAggregate);
            foreach (var def in PerfCounterCatalog.Counters)
            {
                set.AddCounter(def.Id, def.Type, def.Name);
                // Base counters get no name and sit at Id + 100, the same offset Publish writes
                // to.
                if (def.BaseType is { } baseType)
                    set.AddCounter(def.Id + 100, baseType);
            }

            // The count logged here covers catalog entries only; base counters are not included.
            log.Write(new LogEntry
            {
                Category = LogCategory.AgentLifecycle,
                Severity = LogSeverity.Info,
                Operation = "Leistungsindikatoren",
                Result = "Aktiv",
                Message = $"Kategorie „LorvaLin.Drive“ mit {PerfCounterCatalog.Counters.Length} Indikatoren."
            });
            return new PerfCounterPublisher(set, log);
        }
        catch (Exception ex)
        {
            log.Write(new LogEntry
            {
                Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Warning,
                Operation = "Leistungsindikatoren", Result = "Fehler", ErrorText = ex.Message,
                Message = "Die Leistungsindikatoren konnten nicht gestartet werden; der Agent arbeitet " +
                          "unverändert weiter (Messwerte im Tray und als .NET-Metriken)."
            });
            return null;
        }
    }

    /// <summary>
    /// Der Registrierungsschlüssel des Anbieters ist vorhanden und lesbar.
    /// </summary>
    public static bool IsRegistered()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath);
            return key is not null;
        }
        // Lesezugriff verweigert oder Registry nicht erreichbar: als nicht vorhanden werten.
        catch (Exception ex) when
            (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The triple braces in the interpolated verbatim string produce literal braces around the GUID
    /// text.
    /// </summary>
    public static string RegistryPath =>
        $@"SYSTEM\CurrentControlSet\Control\Perflib\_V2Providers\{{{PerfCounterCatalog.ProviderGuid}}}";

    /// <summary>„aktiv“ oder „Fehler (siehe Protokoll)“ – Anzeige unter Diagnose.</summary>
    public string State => _failed ? "Fehler (siehe Protokoll)" : "aktiv";

    /// <summary>Schreibt die Werte einer Laufwerksinstanz.</summary>
    /// <param name="instance">Name der Instanz.</param>
    /// <param name="raw">Rohwert je Indikator (Kennung als Index).</param>
    /// <param name="bases">Basiswert je Indikator mit Basis (Kennung als Index).</param>
    public void Publish(string instance, long[] raw, long[] bases)
    {
        if (_failed) return;
        try
        {
            // An instance is created on the first publish for a name and reused afterwards. After
            // Remove, the next Publish for that name creates a new one.
            if (!_instances.TryGetValue(instance, out var inst))
                _instances[instance] = inst = _set.CreateCounterSetInstance(instance);
            foreach (var def in PerfCounterCatalog.Counters)
            {
                // Both arrays are indexed by counter Id, so each must be longer than the highest
                // Id. The base value is read from bases[def.Id], although its counter lives at
                // def.Id + 100. An index error here is caught below.
                inst.Counters[def.Id].RawValue = raw[def.Id];
                if (def.BaseType is not null)
                    inst.Counters[def.Id + 100].RawValue = bases[def.Id];
            }
        }
        catch (Exception ex)
        {
            // A failure for a single instance stops publishing for every instance. Instances
            // already created stay in the dictionary until Remove or Dispose.
            _failed = true;
            _log.Write(new LogEntry
            {
                Category = LogCategory.AgentLifecycle, Severity = LogSeverity.Warning,
                Operation = "Leistungsindikatoren", Result = "Fehler", ErrorText = ex.Message,
                Message = $"Instanz „{instance}“ konnte nicht geschrieben werden; die Leistungsindikatoren " +
                          "sind bis zum Neustart des Agents ausgeschaltet (Kategorie beschädigt?). Der " +
                          "Agent arbeitet unverändert weiter."
            });
        }
    }

    /// <summary>Gibt die Instanz frei (Laufwerk entfernt/ausgehängt).</summary>
    public void Remove(string instance)
    {
        // Names that are not in the dictionary are ignored.
        if (_instances.Remove(instance, out var inst)) inst.Dispose();
    }

    public void Dispose()
    {
        // Instances are disposed before the set they belong to.
        foreach (var inst in _instances.Values) inst.Dispose();
        _instances.Clear();
        _set.Dispose();
    }
}
