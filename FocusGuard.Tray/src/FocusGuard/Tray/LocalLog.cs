using System;
using System.IO;
using System.Text.Json;

namespace FocusGuard.Tray;

/// <summary>
/// Appends diagnostic lines to a plain text log beside the settings file.
/// </summary>
internal static class LocalLog
{
    /// <summary>
    /// Gets the full path to the log file.
    /// </summary>
    public static string LogPath => Path.Combine(AppConfigStore.ConfigDirectory, "focusguard.log");

    /// <summary>
    /// Appends one line: UTC time, level, area, message, and the data as JSON.
    /// </summary>
    public static void Error(string area, string message, object data)
    {
        File.AppendAllText(
            LogPath,
            $"{DateTime.UtcNow:O} ERROR {area} {message} {JsonSerializer.Serialize(data)}{Environment.NewLine}");
    }
}
