/*
 * Holds the user's settings, serialized to JSON, with a list of named guard profiles and update,
 * licensing and link fields. The computed whitelist sets are marked JsonIgnore, so only the raw
 * comma-separated strings are stored. EnsureProfiles repairs the profile list after load: it fills
 * blank update fields, drops unnamed and duplicate profiles, builds a Default profile from the
 * top-level fields when none remain, and points ActiveProfileName at an existing profile.
 * GetActiveProfile runs that repair before its lookup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FocusGuard.Tray;

/// <summary>
/// Persistent application configuration (settings file).
/// Stores all user preferences for FocusGuard.
/// </summary>
internal sealed class AppConfig
{
    public bool StartWithWindows { get; set; }
    public bool AutoStartGuard { get; set; }
    public bool LearningModeEnabled { get; set; }

    /// <summary>
    /// Gets normalized whitelist entries for quick process-name matching.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyCollection<string> WhitelistSet =>
        Whitelist
            .Split(',')
            .Select(value => value.Trim())
            .Select(value => value.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                ? value[..^4]
                : value)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Selected protection profile used when guard starts.
    /// </summary>
    public GuardProfile GetActiveProfile()
    {
        EnsureProfiles();
        // EnsureProfiles has just made ActiveProfileName match a profile name ignoring case, so
        // First finds a match instead of throwing.
        return Profiles.First(profile => profile.Name.Equals(ActiveProfileName, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ensures at least one profile exists and active profile points to an existing profile.
    /// </summary>
    public void EnsureProfiles()
    {
        MigrateLegacyFields();

        // Unnamed profiles are dropped, and for names that differ only in case just the first is
        // kept: "Work", "work" and " " leave only "Work".
        Profiles = Profiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.Name))
            .GroupBy(profile => profile.Name, System.StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        if (Profiles.Count == 0)
        {
            // With no named profile left, a Default profile is built from the top-level process,
            // whitelist and debounce values, so those settings carry over instead of being lost.
            Profiles.Add(new GuardProfile
            {
                Name = "Default",
                ProtectedProcessName = ProtectedProcessName,
                Whitelist = Whitelist,
                RestoreDebounceMs = RestoreDebounceMs
            });
        }

        // An active name that matches no profile, including one whose profile was removed above,
        // falls back to the first profile in list order.
        if (!Profiles.Any(profile => profile.Name.Equals(ActiveProfileName, System.StringComparison.OrdinalIgnoreCase)))
        {
            ActiveProfileName = Profiles[0].Name;
        }
    }

    /// <summary>
    /// These top-level values seed the Default profile in EnsureProfiles; the whitelist is a
    /// comma-separated string of process names, with or without .exe.
    /// </summary>
    public string ProtectedProcessName { get; set; } = "";
    public string Whitelist { get; set; } = "explorer";
    public int RestoreDebounceMs { get; set; } = 80;

    public string UpdateRepository { get; set; }

    private void MigrateLegacyFields()
    {
        // Empty or whitespace values loaded from JSON replace the initializer defaults, so they
        // are reset to the AppIdentity defaults here.
        if (string.IsNullOrWhiteSpace(UpdateEndpoint))
        {
            UpdateEndpoint = AppIdentity.DefaultUpdateEndpoint;
        }

        if (string.IsNullOrWhiteSpace(ReleaseChannel))
        {
            ReleaseChannel = AppIdentity.DefaultReleaseChannel;
        }

        AutoCheckUpdates = true;
        RequireLatestVersion = true;
    }

    public string UpdateEndpoint { get; set; } = AppIdentity.DefaultUpdateEndpoint;
    public string ReleaseChannel { get; set; } = AppIdentity.DefaultReleaseChannel;
    public string LastKnownGoodVersion { get; set; } = "";
    public bool AutoCheckUpdates { get; set; } = true;
    public bool RequireLatestVersion { get; set; } = true;
    public string LicenseKey { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string BugReportUrl { get; set; } = AppIdentity.BugReportUrl;
    public string FeatureRequestUrl { get; set; } = AppIdentity.FeatureRequestUrl;
    public string ActiveProfileName { get; set; } = "Default";
    public List<GuardProfile> Profiles { get; set; } = new();
}

/// <summary>
/// Named protection profile with whitelist settings.
/// </summary>
internal sealed class GuardProfile
{
    public string Name { get; set; } = "Default";
    public string ProtectedProcessName { get; set; } = "";
    public string Whitelist { get; set; } = "explorer";
    public int RestoreDebounceMs { get; set; } = 80;

    /// <summary>
    /// Gets normalized whitelist entries for quick process-name matching.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyCollection<string> WhitelistSet =>
        Whitelist
            .Split(',')
            .Select(value => value.Trim())
            .Select(value => value.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                ? value[..^4]
                : value)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
}
