/*
 * Starts the tray program under mono with XDG_CONFIG_HOME set to a new folder, waits for it to
 * write FocusGuard/config.json there, then checks it is still running after three seconds and that
 * the file holds a 'Default' profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FocusGuard.Tests;

/// <summary>
/// Starts the tray program as a user would, under mono with a settings folder of its own.
/// </summary>
public sealed class TrayProgramTests
{
    [Fact]
    public void TrayStartsAndWritesItsSettingsFile()
    {
        var configHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var configPath = Path.Combine(configHome, "FocusGuard", "config.json");
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FocusGuard.Tray.exe")}\"")
        {
            UseShellExecute = false
        };
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;

        using var tray = Process.Start(start)!;
        try
        {
            Assert.True(Wait.Until(() => File.Exists(configPath)), "config.json was not written.");
            // A false result means the program was still running when the wait timed out.
            Assert.False(tray.WaitForExit(3000), "The tray program ended.");
            Assert.Contains("\"Name\": \"Default\"", File.ReadAllText(configPath));
        }
        finally
        {
            tray.Kill();
            tray.WaitForExit();
            Directory.Delete(configHome, true);
        }
    }
}
