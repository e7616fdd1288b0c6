using System;
using System.IO;
using System.Text.Json;

namespace FocusGuard.Tray;

/// <summary>
/// Handles loading and saving AppConfig to %AppData%\FocusGuard\config.json using System.Text.Json.
/// </summary>
internal static class AppConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Gets the per-user config directory used by tray app state.
    /// </summary>
    public static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FocusGuard");
    
    /// <summary>
    /// Gets the full path to the persisted config file.
    /// </summary>
    public static string ConfigPath => Path.Combine(ConfigDirectory, "config.json");

    /// <summary>
    /// Loads config from disk, falling back to defaults when the file is missing or corrupt.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            // A missing file is not an error. It skips the catch and returns fresh defaults
            // without making a backup.
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                // Deserialize returns null for the JSON literal "null", and this falls back to
                // defaults instead of throwing.
                var config = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                // EnsureProfiles runs inside the try, so a failure while normalizing profiles also
                // counts as corruption and triggers a backup.
                config.EnsureProfiles();
                return config;
            }
        }
        catch (Exception ex)
        {
            // The backup runs before logging so the damaged file is preserved even if logging
            // throws.
            TryBackupCorruptConfig();
            LocalLog.Error("config", "Config load failed. Falling back to defaults.", new { ex.Message });
        }

        return new AppConfig();
    }

    /// <summary>
    /// Saves config atomically (temp file then replace) to reduce partial-write corruption risk.
    /// </summary>
    public static void Save(AppConfig config)
    {
        // The directory may not exist on first run. CreateDirectory does nothing if it is already
        // there.
        Directory.CreateDirectory(ConfigDirectory);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        var tempPath = ConfigPath + ".tmp";
        // The whole file is written to a sibling temp file first, so the real config is replaced
        // in one step and a crash cannot leave it half written.
        File.WriteAllText(tempPath, json);
        // File.Replace swaps the temp file in for an existing config in one step. On first run
        // there is nothing to replace, so the temp file is moved into place.
        if (File.Exists(ConfigPath))
        {
            File.Replace(tempPath, ConfigPath, null);
        }
        else
        {
            File.Move(tempPath, ConfigPath);
        }
    }

    /// <summary>
    /// Preserves a corrupted config copy for troubleshooting and recovery.
    /// </summary>
    private static void TryBackupCorruptConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return;
            }

            // The timestamp has one-second resolution, so two failures in the same second give the
            // same name.
            var backupPath = $"{ConfigPath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}.bak";
            // With overwrite false, a name clash throws, the catch swallows it, and the earlier
            // backup is kept.
            File.Copy(ConfigPath, backupPath, false);
        }
        catch
        {
            // Best-effort backup only. Do not block config startup fallback path.
        }
    }
}
