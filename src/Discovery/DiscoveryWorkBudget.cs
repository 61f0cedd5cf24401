/*
 * Measures elapsed wall-clock time with Stopwatch timestamps, so discovery workers can stop when a
 * per-call millisecond budget is used up.
 */
using System.Diagnostics;

namespace CalneMex.Wayfinder.Discovery;

/// <summary>
/// Small wall-clock budget used by discovery workers.
/// </summary>
internal static class DiscoveryWorkBudget
{
    internal static long Start()
    {
        return Stopwatch.GetTimestamp();
    }

    internal static bool Expired(long startTimestamp, double budgetMs)
    {
        // A zero or negative budget counts as already used up.
        if (budgetMs <= 0.0) return true;
        return ElapsedMilliseconds(startTimestamp) >= budgetMs;
    }

    internal static double ElapsedMilliseconds(long startTimestamp)
    {
        long delta = Stopwatch.GetTimestamp() - startTimestamp;
        // Ticks are converted to milliseconds: with a Frequency of 10,000,000, a delta of 25,000
        // ticks gives 2.5 ms.
        return (double)delta * 1000.0 / Stopwatch.Frequency;
    }
}
