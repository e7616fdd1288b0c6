using System;
using System.Diagnostics;
using System.Threading;

namespace FocusGuard.Tests;

/// <summary>
/// Waits for a condition with a time-out instead of a fixed sleep.
/// </summary>
internal static class Wait
{
    public static bool Until(Func<bool> condition, int timeoutMs = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }

            Thread.Sleep(20);
        }

        return true;
    }
}
