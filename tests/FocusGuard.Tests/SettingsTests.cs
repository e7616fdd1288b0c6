/*
 * Tests the tray's settings store and profile rules, each in a fresh settings folder. The
 * constructor points XDG_CONFIG_HOME at a new temporary folder and Dispose clears the variable and
 * deletes the folder, so ConfigPath and LogPath move with it. The assembly attribute turns off
 * parallel runs for every test class, since that variable and the Desktop FIFO are shared by the
 * whole process.
 */
using System;
using System.IO;
using System.Linq;
using FocusGuard.Tray;
using Xunit;

// The tests share process-wide state: the settings folder and the stand-in's desktop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FocusGuard.Tests;

/// <summary>
/// Loading, saving and normalizing the tray's settings file, in a settings folder of its own.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random folder.
    /// </summary>
    private readonly string _configHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public SettingsTests()
    {
        // Under Mono, ApplicationData follows XDG_CONFIG_HOME, read at each call.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Tests that never save leave no folder to delete.
        if (Directory.Exists(_configHome))
        {
            Directory.Delete(_configHome, true);
        }
    }

    [Fact]
    public void LoadWithNoFileGivesDefaultsAndSaveThenLoadKeepsProfiles()
    {
        // Loading with no file gives defaults without writing one.
        Assert.Equal("", AppConfigStore.Load().ProtectedProcessName);
        Assert.False(File.Exists(AppConfigStore.ConfigPath));

        var config = new AppConfig { ActiveProfileName = "racing" };
        config.Profiles.Add(new GuardProfile { Name = "Default" });
        config.Profiles.Add(new GuardProfile { Name = "Racing", ProtectedProcessName = "race.exe" });
        AppConfigStore.Save(config);
        // The second save replaces the existing file.
        config.Profiles[1].Whitelist = "discord";
        AppConfigStore.Save(config);

        var loaded = AppConfigStore.Load();
        Assert.Equal(new[] { "Default", "Racing" }, loaded.Profiles.Select(profile => profile.Name));
        // The lowercase active name is kept as written and still selects the 'Racing' profile.
        Assert.Equal("racing", loaded.ActiveProfileName);
        Assert.Equal("discord", loaded.GetActiveProfile().Whitelist);
        // No '.tmp' file may be left beside the settings after saving.
        Assert.False(File.Exists(AppConfigStore.ConfigPath + ".tmp"));
    }

    [Fact]
    public void CorruptFileLoadsAsDefaultsKeepsBackupAndLogs()
    {
        Directory.CreateDirectory(AppConfigStore.ConfigDirectory);
        File.WriteAllText(AppConfigStore.ConfigPath, "{ not json");

        var config = AppConfigStore.Load();

        Assert.Equal("", config.ProtectedProcessName);
        // The unreadable text is kept in a backup named config.json.corrupt-*.bak, and the log,
        // new in this folder, holds one error line.
        var backup = Assert.Single(Directory.GetFiles(AppConfigStore.ConfigDirectory, "config.json.corrupt-*.bak"));
        Assert.Equal("{ not json", File.ReadAllText(backup));
        var line = Assert.Single(File.ReadAllLines(LocalLog.LogPath));
        Assert.Contains("ERROR config Config load failed. Falling back to defaults. {\"Message\":", line);
    }

    [Fact]
    public void EnsureProfilesDropsBlankAndDuplicateNamesAndFixesActiveName()
    {
        // Worked example: ' ' is dropped as blank, 'GAME' as a case-insensitive duplicate of the
        // earlier 'Game', and the missing active name falls back to the first kept profile.
        var config = new AppConfig { ActiveProfileName = "missing" };
        config.Profiles.Add(new GuardProfile { Name = " " });
        config.Profiles.Add(new GuardProfile { Name = "Game", ProtectedProcessName = "first" });
        config.Profiles.Add(new GuardProfile { Name = "GAME", ProtectedProcessName = "second" });
        config.Profiles.Add(new GuardProfile { Name = "Other" });

        config.EnsureProfiles();

        Assert.Equal(new[] { "Game", "Other" }, config.Profiles.Select(profile => profile.Name));
        Assert.Equal("Game", config.ActiveProfileName);
        Assert.Equal("first", config.GetActiveProfile().ProtectedProcessName);
    }

    [Fact]
    public void EnsureProfilesSeedsDefaultFromTopLevelFields()
    {
        // With no profiles, the top-level fields seed a profile named 'Default'.
        var config = new AppConfig { ProtectedProcessName = "old.exe", Whitelist = "discord", RestoreDebounceMs = 120 };

        var profile = config.GetActiveProfile();

        Assert.Equal("Default", profile.Name);
        Assert.Equal(("old.exe", "discord", 120), (profile.ProtectedProcessName, profile.Whitelist, profile.RestoreDebounceMs));
    }

    [Fact]
    public void WhitelistSetTrimsAndDropsExeAndEmptyEntries()
    {
        // ' Discord.EXE ' trims to 'Discord', while the empty entry and '.exe' leave nothing and
        // are dropped; the lowercase check shows membership ignores case.
        var whitelist = new GuardProfile { Whitelist = " Discord.EXE , ,explorer,.exe" }.WhitelistSet;

        Assert.Equal(new[] { "Discord", "explorer" }, whitelist);
        Assert.Contains("discord", whitelist);
    }
}
