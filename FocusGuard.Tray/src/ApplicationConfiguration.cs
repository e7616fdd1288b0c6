using System.Windows.Forms;

/// <summary>
/// WinForms entrypoint bootstrap used by Program.Main.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Applies required WinForms process-level settings before UI startup.
    /// </summary>
    public static void Initialize()
    {
        // Visual styles and the text rendering default must be set before any window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
