using System.Diagnostics.PerformanceData;

namespace LorvaLin.Drive.Agent.Performance;

public sealed record PerfCounterDefinition(
    int Id, string Name, PerfCounterKind Kind,
    CounterType Type, CounterType? BaseType, PerfSource Source, bool PerDrive);
