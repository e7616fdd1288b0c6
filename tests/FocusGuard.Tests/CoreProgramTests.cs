/*
 * Runs the Core console program under mono with its own FIFO of desktop lines, game.exe protected
 * and a whitelist written as 'Explorer.EXE , '. After the prompt appears, the game, explorer and
 * notepad take the foreground in that order. The test expects only the notepad steal to be
 * restored, then ENTER on standard input to end the program with a final stop line.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FocusGuard.Tests;

/// <summary>
/// Runs the console program as a user would, with a stand-in desktop of its own.
/// </summary>
public sealed class CoreProgramTests
{
    [Fact]
    public void ConsoleGuardRestoresFocusAndEndsOnEnter()
    {
        using var desktop = new Desktop();
        var game = desktop.Start("game");
        var explorer = desktop.Start("explorer");
        var notepad = desktop.Start("notepad");
        var input = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process.Start("mkfifo", input)!.WaitForExit();

        var start = new ProcessStartInfo(
            "mono",
            $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FocusGuard.Core.exe")}\" game.exe \"Explorer.EXE , \"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // Replaces the Desktop.InputPath value the child would inherit, so the Foreground calls
        // given input reach the child and not this process.
        start.EnvironmentVariables["USER32_STUB_INPUT"] = input;
        var output = new ConcurrentQueue<string>();
        using var guard = new Process { StartInfo = start };
        // Null data arrives when output ends; storing it as an empty line lets the final check
        // skip it.
        guard.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? "");
        guard.Start();
        guard.BeginOutputReadLine();
        try
        {
            Assert.True(Wait.Until(() => output.Contains("Press ENTER to stop.")), "The guard did not start.");
            Desktop.Foreground(game, input);
            Desktop.Foreground(explorer, input);
            Desktop.Foreground(notepad, input);
            Assert.True(Wait.Until(() => output.Any(line => line.Contains("Focus restored"))), "No restore.");

            guard.StandardInput.WriteLine();
            Assert.True(guard.WaitForExit(20000), "ENTER did not end the guard.");
            // Without a time-out, WaitForExit also waits for the last redirected output lines.
            guard.WaitForExit();

            var restores = output.Where(line => line.Contains("Focus restored")).ToList();
            // A single restore shows the explorer steal was ignored despite the whitelist's mixed
            // case, suffix and spacing.
            Assert.EndsWith("] Focus restored from 'notepad' to 'game' (fallback path).", Assert.Single(restores));
            Assert.EndsWith("] Guard stopped.", output.Last(line => line.Length > 0));
        }
        finally
        {
            if (!guard.HasExited)
            {
                guard.Kill();
            }

            File.Delete(input);
        }
    }
}
