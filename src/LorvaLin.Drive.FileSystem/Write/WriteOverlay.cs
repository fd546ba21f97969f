using LorvaLin.Drive.Core.Telemetry;
using static LorvaLin.Drive.Core.Telemetry.Steps;

namespace LorvaLin.Drive.FileSystem.Write
{
    /// <summary>
    /// Ein Hinweis auf etwas, das der Anwender sehen soll, etwa ein
    /// Konflikt oder ein nicht erreichbarer Pfad.
    /// </summary>
    public sealed record Notice(
        long Id,
        DateTime TimeUtc,
        NoticeKind Kind,
        string Title,
        string Message,
        string? Path,
        Guid? CorrelationId);

    /// <summary>
    /// Kleines Brett für die letzten Hinweise an den Anwender. Begrenzt auf
    /// 100 Einträge, nur im Speicher; was jetzt hier steht, steht nach dem
    /// Neustart nirgends.
    /// </summary>
    public sealed class NoticeBoard
    {
        private readonly object _sync = new();
        private readonly LinkedList<Notice> _items = new();
        private long _next;

        /// <summary>
        /// Ergänzt einen Hinweis und kappt am 100. Eintrag. Das ist der
        /// einzige Schreibpfad, so bleiben Eintrag und Kappung ungeteilt.
        /// </summary>
        public Notice Add(NoticeKind kind, string title, string message,
            string? path = null, Guid? correlation = null)
        {
            using var held = Lock(_sync, LockHolder.Notices);
            var next = new Notice(++_next, DateTime.UtcNow, kind, title,
                message, path, correlation);
            _items.AddFirst(next);
            while (_items.Count > 100)
            {
                _items.RemoveLast();
            }
            return next;
        }

        /// <summary>
        /// Die neuesten zuerst, höchstens <paramref name="max"/> Stück.
        /// </summary>
        public IReadOnlyList<Notice> Recent(int max = 50)
        {
            using var held = Lock(_sync, LockHolder.Notices);
            return _items.Take(max).ToList();
        }
    }

    /// <summary>
    /// Einlassventil für häufige Hinweise: durchgelassen wird höchstens ein
    /// Hinweis je Zeitfenster. Das Ventil hält den Zeitpunkt des letzten
    /// Durchlassens, nicht des letzten Versuchs, damit sich das Zeitfenster
    /// nicht laufend verschiebt.
    /// </summary>
    public sealed class NoticeThrottle
    {
        private readonly TimeSpan _interval;
        private long _lastTicks = long.MinValue;

        /// <param name="interval">
        /// Mindestabstand zwischen zwei durchgelassenen Hinweisen.
        /// </param>
        public NoticeThrottle(TimeSpan interval) => _interval = interval;

        /// <summary>
        /// Liefert <c>true</c>, wenn seit dem letzten Durchlassen der
        /// Mindestabstand vergangen ist; der Abstand gilt dann ab
        /// <paramref name="nowUtc"/>.
        /// </summary>
        public bool TryEnter(DateTime nowUtc)
        {
            var previous = Interlocked.Read(in _lastTicks);
            if (previous != long.MinValue
                && nowUtc.Ticks - previous < _interval.Ticks)
            {
                return false;
            }
            // Zwei gleichzeitige Fälle: wer den Schreibpunkt knapp vorher
            // vorfand, wird abgewiesen. Der Abstand gilt nun ab diesem
            // Schreiben.
            return Interlocked.CompareExchange(ref _lastTicks,
                nowUtc.Ticks, previous) == previous;
        }
    }
}
