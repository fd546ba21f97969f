using System.Diagnostics;

namespace LorvaLin.Drive.Agent.Session;

/// <summary>Geglättete Hochladegeschwindigkeit für die Abmeldeschätzung.</summary>
public sealed class UploadRateMeter(Func<long> totalUploadedBytes)
{
    /// <summary>
    /// -1 marks that there is no earlier sample, so the first call only stores the baseline.
    /// </summary>
    private long _lastBytes = -1;
    private long _lastTicks;
    private double _rate;

    public double BytesPerSecond => Volatile.Read(ref _rate);

    // Regelmäßig abgetastet; jede Probe fließt geglättet in die Geschwindigkeit ein.
    public void Sample()
    {
        var now = Stopwatch.GetTimestamp();
        long bytes = totalUploadedBytes();
        if (_lastBytes >= 0)
        {
            var seconds = (double)(now - _lastTicks) / Stopwatch.Frequency;
            // Zwischen zwei Proben ist kaum Zeit vergangen - der Sprung wäre zufällig;
            // das Mittel bleibt, bis die nächste Probe kommt.
            if (seconds > 0.2)
            {
                // A falling counter counts as zero. A zero rate leaves the average unchanged, so
                // idle pauses do not lower it.
                var instant = Math.Max(0, bytes - _lastBytes) / seconds;
                if (instant > 0)
                    Volatile.Write(ref _rate, _rate <= 0 ? instant : _rate * 0.7 + instant * 0.3);
            }
        }
        _lastBytes = bytes;
        _lastTicks = now;
    }
}
