using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using FocusGuard.Core;

namespace FocusGuard.Tests;

/// <summary>
/// Drives the stand-in desktop of stubs/user32: its input FIFO, and copies of /bin/sleep named
/// game, notepad and explorer as the processes whose windows take the foreground.
/// </summary>
internal sealed class Desktop : IDisposable
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly List<Process> _processes = new();

    static Desktop()
    {
        Directory.CreateDirectory(Folder);
        // File.Copy keeps the execute bits of /bin/sleep.
        foreach (var name in new[] { "game", "notepad", "explorer" })
        {
            File.Copy("/bin/sleep", Path.Combine(Folder, name));
        }

        // The stand-in reads this variable when the process installs its first hook.
        Process.Start("mkfifo", InputPath)!.WaitForExit();
        Environment.SetEnvironmentVariable("USER32_STUB_INPUT", InputPath);
    }

    public static string InputPath => Path.Combine(Folder, "input");

    public Process Start(string name)
    {
        var process = Process.Start(Path.Combine(Folder, name), "600")!;
        _processes.Add(process);
        // Until the new process has run its program, Mono names it after the program that started it.
        if (!Wait.Until(() => Process.GetProcessById(process.Id).ProcessName == name))
        {
            throw new TimeoutException($"{name} did not start.");
        }

        return process;
    }

    /// <summary>
    /// Writes one line to a stand-in's input FIFO.
    /// </summary>
    public static void Send(string line, string? inputPath = null)
    {
        using var input = new FileStream(inputPath ?? InputPath, FileMode.Open, FileAccess.Write);
        var bytes = Encoding.ASCII.GetBytes(line + "\n");
        input.Write(bytes, 0, bytes.Length);
    }

    public static void Foreground(Process process, string? inputPath = null) =>
        Send($"foreground {process.Id}", inputPath);

    /// <summary>
    /// Gives the foreground to this process and waits for it, so every earlier line and the hooks
    /// it called are done.
    /// </summary>
    public static void Settle()
    {
        var self = Process.GetCurrentProcess().Id;
        Send($"foreground {self}");
        if (!Wait.Until(() => NativeMethods.GetForegroundWindow() == self))
        {
            throw new TimeoutException("The stand-in did not take its input.");
        }
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            process.WaitForExit();
            process.Dispose();
        }
    }
}
