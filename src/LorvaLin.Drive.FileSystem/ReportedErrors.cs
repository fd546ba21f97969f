namespace LorvaLin.Drive.FileSystem;

using System;
using System.Collections.Generic;
using System.Linq;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;

/// <summary>
/// Zustand der einmaligen Fehlerprotokollierung je Laufwerk: jeder Fehler wird einmal als
/// <b>Fehler</b> protokolliert, weiterhin bestehende Fehler bleiben still, entfallene
/// Fehler werden einmal als <b>Behoben</b> protokolliert.
/// </summary>
internal sealed class ReportedErrors
{
    private readonly IActivityLog _log;
    private readonly LogCategory _category;
    private readonly Func<string> _letter;
    private readonly string _failedOperation;
    private readonly string _fixedOperation;
    private readonly Dictionary<string, string> _reported = new(StringComparer.OrdinalIgnoreCase);

    public ReportedErrors(IActivityLog log, LogCategory category, Func<string> letter, string failedOperation, string fixedOperation)
    {
        this._log = log;
        this._category = category;
        this._letter = letter;
        this._failedOperation = failedOperation;
        this._fixedOperation = fixedOperation;
    }

    public static bool IsTransient(RemoteException? ex) => ex?.Kind is RemoteErrorKind.Unknown
        or RemoteErrorKind.Throttled
        or RemoteErrorKind.Transient;

    /// <summary>Menschlich lesbarer Text je Fehlerart; Rest- und Systemfehler mit lokalem Kurztext.</summary>
    public static string ErrorText(RemoteException ex) => ex.Kind switch
    {
        RemoteErrorKind.AccessDenied => ex.StatusCode is null ? ex.Message : $"kein Zugriff ({ex.ShortText})",
        RemoteErrorKind.NotFound => ex.StatusCode is null ? ex.Message : $"nicht gefunden ({ex.ShortText})",
        RemoteErrorKind.Throttled => $"gedrosselt ({ex.ShortText}), wird erneut versucht",
        RemoteErrorKind.Transient => $"Verbindungs- bzw. Serverfehler ({ex.ShortText}), wird erneut versucht",
        _ => $"Fehler {ex.ShortText}",
    };

    /// <summary>
    /// Zeichnet den aktuellen Fehlerbestand (<paramref name="current"/>: Vorgang → bekannter
    /// Fehlertext) mit einer Korrelations-ID ein: neue oder geänderte Fehler mit dem Ergebnis
    /// „Fehler“, weiterhin bestehende nur bei aktiver Debug-Protokollierung,
    /// entfallene mit dem Ergebnis „OK“ (behoben).
    /// </summary>
    public void Report(Dictionary<string, string> current, Guid corr)
    {
        foreach (var (key, text) in current)
        {
            var changed = !this._reported.TryGetValue(key, out var previous) || previous != text;

            // bekannte, noch bestehende Fehler bei jedem Aufruf bloß im Debug-Modus zeigen
            if (changed || this._log.DebugEnabled)
            {
                this._log.Write(new LogEntry
                {
                    Category = this._category,
                    Severity = changed ? LogSeverity.Error : LogSeverity.Debug,
                    Operation = this._failedOperation,
                    Result = "Fehler",
                    Message = text,
                    DriveLetter = this._letter(),
                    CorrelationId = corr
                });
            }
        }

        foreach (var key in this._reported.Keys.Except(current.Keys, StringComparer.OrdinalIgnoreCase).ToList())
        {
            this._log.Write(new LogEntry
            {
                Category = this._category,
                Severity = LogSeverity.Info,
                Operation = this._fixedOperation,
                Result = "OK",
                Message = "Behoben bzw. entfallen: " + this._reported[key],
                DriveLetter = this._letter(),
                CorrelationId = corr
            });
        }

        this._reported.Clear();

        foreach (var (key, text) in current)
        {
            this._reported[key] = text;
        }
    }
}
