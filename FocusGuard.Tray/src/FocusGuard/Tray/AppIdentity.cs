/*
 * Holds product branding, site links and release settings. The const values are fixed at compile
 * time, while the static readonly ones read environment variables once when the class is first
 * used, so changing those variables takes effect only after the process restarts.
 */
using System.Security.Cryptography;

namespace FocusGuard.Tray;

/// <summary>
/// Central branding and release identity constants (tray variant).
/// </summary>
internal static class AppIdentity
{
    internal const string ProductName = "FocusGuard";

    // Centralized brand URLs. Change here first, then verify each UI surface.
    internal const string HomeUrl = "https://product-site.example";
    internal const string DownloadUrl = "https://product-site.example/download.html";
    internal const string SupportUrl = "https://product-site.example/support.html";
    internal const string PrivacyUrl = "https://product-site.example/privacy.html";
    internal const string TermsUrl = "https://product-site.example/terms.html";
    /// <summary>
    /// Bug reports and feature requests both go to the support page, and AppConfig uses these as
    /// its defaults.
    /// </summary>
    internal const string BugReportUrl = SupportUrl;
    internal const string FeatureRequestUrl = SupportUrl;

    /// <summary>
    /// A non-blank FOCUSGUARD_UPDATE_ENDPOINT replaces the built-in update address; AppConfig also
    /// restores this value when a stored endpoint is blank.
    /// </summary>
    internal static readonly string DefaultUpdateEndpoint =
        string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("FOCUSGUARD_UPDATE_ENDPOINT"))
            ? "https://update-store.example/updates"
            : System.Environment.GetEnvironmentVariable("FOCUSGUARD_UPDATE_ENDPOINT")!;
    internal const string UpdateManifestPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA3yjEan3QIkJSPnUsCxag
5DlioNb3gxlcYPv+SD1+Vxf4AKWRiVfJknvGrlutOOHZ7wqtqCh4iybu0IfMWKwa
T5f/fwm6Q/41ZpK4zQ9Q5Xcbh6NfKmIAc8FZ8qQZHwcF6XVoJhc/vSSZMGeRbr8u
I5LjfRjQ3KtbD7pGVrFRSRywYAhWgwnWGLo5+A0pTE2ftwm4i1/nWEiK40+iLzfR
Rla0fhs/eZ7rJ6oqzjXbrqBDeMssRnLbl+rQ6TzuDgAD7cJzsNFjvlpMxg/kAxL7
amZc2lYwQqCXbiWo3r4omsSPao2UQqMehSmi59rEUP9fZ7BHDJga8mdSZSK90YYt
kQIDAQAB
-----END PUBLIC KEY-----
""";
    internal const string DefaultReleaseChannel = "stable";
    internal const string PurchaseUrl = "https://product-site.example/pricing.html";
    internal const int TrialDays = 7;
    internal static readonly decimal LifetimePriceUsd = 20m;
    /// <summary>
    /// Both switches need the variable to be exactly "1" by ordinal comparison, so "true" or " 1"
    /// leave licensing off and anti-tamper checks on.
    /// </summary>
    internal static readonly bool EnforceLicensing =
        string.Equals(System.Environment.GetEnvironmentVariable("FOCUSGUARD_ENFORCE_LICENSE"), "1", System.StringComparison.Ordinal);
    internal static readonly bool EnableAntiTamperChecks =
        !string.Equals(System.Environment.GetEnvironmentVariable("FOCUSGUARD_DISABLE_ANTITAMPER"), "1", System.StringComparison.Ordinal);
}
