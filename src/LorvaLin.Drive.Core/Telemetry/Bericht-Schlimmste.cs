/*
 * Immutable per-holder lock statistics: count, mean, p99, maximum and journal milliseconds.
 */
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Core.Telemetry;

public readonly record struct LockHoldStat(string Holder, long Count, double MeanMs, double P99Ms, double MaxMs, double JournalMs);
