/*
 * Immutable positional record grouping transfer counts split by small and large; every value must
 * be supplied, since none has a default.
 */
namespace LorvaLin.Drive.Agent.Performance;

public sealed record TransferGauges(long ActiveSmall, long ActiveLarge, long QueuedSmall, long QueuedLarge, int ThrottlesPerMinute, long Resumed, long Started, bool BandwidthLimit);
