/*
 * Checks the guard service against the Desktop helper: each test gets fresh game and notepad
 * processes and a guard protecting game.exe with explorer whitelisted and a one-minute debounce.
 * Status messages and restore events are gathered in concurrent queues, since the test thread
 * reads them while the guard adds to them. Desktop.Settle comes before each check that nothing
 * happened, so every earlier foreground line has been handled first.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using FocusGuard.Core;
using Xunit;

namespace FocusGuard.Tests;

/// <summary>
/// The guard against the stand-in desktop, with copies of /bin/sleep as game, notepad and explorer.
/// </summary>
public sealed class GuardTests : IDisposable
{
    private readonly Desktop _desktop = new();
    private readonly Process _game;
    private readonly Process _notepad;
    private readonly ConcurrentQueue<string> _status = new();
    private readonly ConcurrentQueue<FocusRestoreEvent> _restores = new();
    private readonly ForegroundGuardService _guard;

    public GuardTests()
    {
        _game = _desktop.Start("game");
        _notepad = _desktop.Start("notepad");
        // The long debounce makes any second steal inside a test fall within it.
        _guard = new ForegroundGuardService(new ForegroundGuardOptions
        {
            ProtectedProcessName = "game.exe",
            WhitelistedProcesses = { "explorer" },
            RestoreDebounceMs = 60000
        });
        _guard.OnStatus += _status.Enqueue;
        _guard.OnFocusRestored += _restores.Enqueue;
    }

    public void Dispose()
    {
        _guard.Dispose();
        _desktop.Dispose();
    }

    private void StartGuard()
    {
        _guard.Start();
        // The game takes the foreground first, so the guard learns its window.
        Desktop.Foreground(_game);
    }

    [Fact]
    public void StealIsRestoredButNotFromWhitelistOrInsideDebounce()
    {
        StartGuard();
        // Explorer is whitelisted, so only the later notepad steal should give a restore.
        Desktop.Foreground(_desktop.Start("explorer"));
        Desktop.Foreground(_notepad);

        Assert.True(Wait.Until(() => !_restores.IsEmpty), "No restore.");
        var restore = Assert.Single(_restores);
        Assert.Equal(("notepad", "game", true), (restore.StolenByProcess, restore.ProtectedProcess, restore.UsedFallbackPath));
        Assert.Contains("Focus restored from 'notepad' to 'game' (fallback path).", _status);

        // A second steal within the 60000 ms debounce must not add a restore.
        Desktop.Foreground(_notepad);
        Desktop.Settle();
        Assert.Single(_restores);
    }

    [Fact]
    public void StealAfterGameExitedRestoresNothing()
    {
        StartGuard();
        _game.Kill();
        _game.WaitForExit();

        Desktop.Foreground(_notepad);
        Desktop.Settle();

        Assert.DoesNotContain(_status, message => message.StartsWith("Focus restore"));
    }

    [Fact]
    public void StartReportsItsStateAndStopEndsRestores()
    {
        // A name that is only '.exe' leaves no process name, and Start throws.
        using var unnamed = new ForegroundGuardService(new ForegroundGuardOptions { ProtectedProcessName = ".exe" });
        Assert.Throws<InvalidOperationException>(unnamed.Start);

        StartGuard();
        // The game has not yet taken the foreground when Start runs, so the pause message comes
        // before the started message.
        Assert.Equal(
            new[]
            {
                "Protected process 'game' has no main window. Guard is paused until it reappears.",
                "Guard started for 'game'. Panic hotkey: Ctrl+Shift+F12"
            },
            _status.Take(2));

        _guard.Stop();
        Desktop.Foreground(_notepad);
        Desktop.Settle();

        Assert.False(_guard.IsRunning);
        Assert.Empty(_restores);
    }

    [Fact]
    public void PanicHotkeyStopsTheGuardEachTimeItRuns()
    {
        // The second run checks that the hotkey still stops a guard that was started again after
        // stopping.
        for (var run = 0; run < 2; run++)
        {
            StartGuard();
            Desktop.Send("keys 6 123");
            Assert.True(Wait.Until(() => !_guard.IsRunning), "The hotkey did not stop the guard.");
            // Messages add up across runs, so run 1 waits for two stop messages.
            Assert.True(Wait.Until(() => _status.Count(message => message == "Guard stopped.") == run + 1), "No stop message.");

            Desktop.Foreground(_notepad);
            Desktop.Settle();
            Assert.Empty(_restores);
        }
    }
}
