/*
 * Console entry point: reads the process name and an optional comma-separated whitelist from the
 * arguments, starts the guard, prints each status line with a local time stamp and waits for ENTER
 * before disposing the guard, which stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FocusGuard.Core;

internal class Program
{
    private static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: FocusGuard.Core <process-name> [whitelist-comma-separated]");
            Console.WriteLine("Example: FocusGuard.Core game.exe explorer,discord");
            return;
        }

        var whitelisted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (args.Length > 1)
        {
            // Entries made empty by ",," or a trailing comma are dropped, and ".exe" is stripped
            // so the names compare against Process.ProcessName the way the service does for the
            // protected name.
            foreach (var item in args[1].Split(',').Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
            {
                whitelisted.Add(item.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? item[..^4]
                    : item);
            }
        }

        // The using declaration disposes the guard, and so stops it, when Main returns, also after
        // Start throws.
        using var guard = new ForegroundGuardService(new ForegroundGuardOptions
        {
            ProtectedProcessName = args[0],
            WhitelistedProcesses = whitelisted
        });

        guard.OnStatus += message => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        try
        {
            guard.Start();
            Console.WriteLine("Press ENTER to stop.");
            Console.ReadLine();
        }
        catch (Exception ex)
        {
            // Errors from Start, such as an empty process name or a failed hook, are printed
            // instead of ending the program with an exception.
            Console.Error.WriteLine(ex.Message);
        }
    }
}
