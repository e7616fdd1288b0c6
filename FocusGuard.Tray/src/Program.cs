using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using FocusGuard.Core;
using FocusGuard.Tray;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // Writing the settings back at once leaves the normalized file for the user to edit.
        var config = AppConfigStore.Load();
        var profile = config.GetActiveProfile();
        AppConfigStore.Save(config);

        using var guard = new ForegroundGuardService(new ForegroundGuardOptions
        {
            ProtectedProcessName = profile.ProtectedProcessName,
            WhitelistedProcesses = new HashSet<string>(profile.WhitelistSet, StringComparer.OrdinalIgnoreCase),
            RestoreDebounceMs = profile.RestoreDebounceMs
        });

        var toggleItem = new ToolStripMenuItem("Start guard");
        var menu = new ContextMenuStrip();
        using var icon = new NotifyIcon
        {
            Icon = SystemIcons.Shield,
            Text = AppIdentity.ProductName,
            ContextMenuStrip = menu,
            Visible = true
        };

        // Creating the menu installed the UI thread's context. The guard raises OnStatus from timer
        // and hook threads, so each message is posted back to this thread.
        var uiContext = SynchronizationContext.Current;
        guard.OnStatus += message => uiContext.Post(
            _ => icon.ShowBalloonTip(3000, AppIdentity.ProductName, message, ToolTipIcon.Info),
            null);

        void ToggleGuard()
        {
            try
            {
                if (guard.IsRunning)
                {
                    guard.Stop();
                }
                else
                {
                    guard.Start();
                }
            }
            catch (Exception ex)
            {
                // An empty protected name or a hook that cannot be installed is shown, not fatal.
                MessageBox.Show(ex.Message, AppIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        toggleItem.Click += (_, _) => ToggleGuard();
        // The label is set when the menu opens, since the guard can also stop without the menu.
        menu.Opening += (_, _) => toggleItem.Text = guard.IsRunning ? "Stop guard" : "Start guard";
        menu.Items.Add(toggleItem);
        menu.Items.Add("Exit", null, (_, _) => Application.Exit());

        if (config.AutoStartGuard)
        {
            ToggleGuard();
        }

        Application.Run();
    }
}
