/*
 * Immutable positional record of performance options; callers may omit the last two, which default
 * to StepTiming true and SlowLogMs 500.
 */
namespace LorvaLin.Drive.Agent.Performance;

public sealed record PerfSettings(bool CountersEnabled, bool UserNamesInInstances, int SlowOperationMs, bool StepTiming = true, int SlowLogMs = 500);
