/*
 * Seconds from the high-resolution stopwatch counter, unaffected by wall-clock changes.
 */
using System.Diagnostics;

namespace MultiRecord.Models;

public static class MonotonicClock
{
    public static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}
