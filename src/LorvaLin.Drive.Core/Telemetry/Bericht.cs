/*
 * Collects per-step elapsed ticks and call counts for one operation in 34-slot arrays indexed by
 * Step value, with a bitmask marking touched slots. Add uses Interlocked updates and AddLocal
 * plain ones; Breakdown turns marked slots into StepTime entries sorted slowest first, and Clear
 * zeroes only marked slots.
 */
using System.Collections.Concurrent;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Core.Telemetry;

public sealed class StepContext
{
    /// <summary>
    /// The slot index is (int)Step, so every Step passed in must be below 34.
    /// </summary>
    internal readonly long[] Ticks = new long[34];
    internal readonly int[] Counts = new int[34];
    /// <summary>
    /// Bit n set means slot n holds data.
    /// </summary>
    internal ulong Mask;
    internal int Generation;
    internal bool Active;

    /// <summary>Dateigröße in Bytes bei Lese- und Schreibzugriffen.</summary>
    public long Size = -1;
    public long Start;
    public Step Operation;
    public char Drive;
    public Guid Correlation;

    internal void Add(Step step, long ticks)
    {
        var index = (int)step;
        Interlocked.Add(ref Ticks[index], ticks);
        Interlocked.Increment(ref Counts[index]);
        Interlocked.Or(ref Mask, 1UL << index);
    }

    /// <summary>
    /// These updates are not atomic, so use this only when no other thread updates this context.
    /// </summary>
    internal void AddLocal(Step step, long ticks)
    {
        var index = (int)step;
        Ticks[index] += ticks;
        Counts[index]++;
        Mask |= 1UL << index;
    }

    /// <summary>Teilzeiten größte zuerst; nur gesetzte Schritte erscheinen.</summary>
    public List<StepTime> Breakdown()
    {
        var result = new List<StepTime>();
        // One mask snapshot decides which slots appear; their ticks and counts are read
        // afterwards.
        ulong current = Volatile.Read(in Mask);
        for (int index = 0; index < 34; index++)
        {
            if ((current & (1UL << index)) != 0)
            {
                result.Add(new StepTime(Steps.Name((Step)index),
                    Math.Round(Telemetry.Ms(Volatile.Read(in Ticks[index])), 1), Volatile.Read(in Counts[index])));
            }
        }

        result.Sort((a, b) => b.Ms.CompareTo(a.Ms));
        return result;
    }

    /// <summary>
    /// Shifts the mask right until it is zero, so with Mask 0b101 only slots 0 and 2 are zeroed.
    /// </summary>
    internal void Clear()
    {
        var masked = Mask;
        int index = 0;
        while (masked != 0)
        {
            if ((masked & 1) != 0)
            {
                Ticks[index] = 0;
                Counts[index] = 0;
            }

            masked >>= 1;
            index++;
        }

        Mask = 0;
    }
}

public readonly struct StepTimer
{
    internal readonly long Start;
    internal readonly StepContext? Context;
    internal readonly int Generation;

    internal StepTimer(long start, StepContext? context, int generation)
    {
        Start = start;
        Context = context;
        Generation = generation;
    }
}

public readonly record struct StepTime(string Step, double Ms, int Count);
