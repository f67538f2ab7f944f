namespace Voicefall;

/// <summary>The start: crash capture, the start-with-Windows default, the tray icon and its
/// menu, then any crash reports waiting from an earlier run.</summary>
public static class Program
{
    /// <summary>Runs Voicefall in the tray until Exit.</summary>
    [STAThread]
    public static void Main()
    {
        CrashReporter.Install();
        var autostart = new Autostart();
        autostart.ApplyDefault();

        var startWithWindows = new ToolStripMenuItem(L10n.T("开机自动启动", "Start with Windows"));
        startWithWindows.Click += (_, _) => autostart.Toggle();
        var menu = new ContextMenuStrip();
        menu.Items.Add(startWithWindows);
        menu.Items.Add(L10n.T("退出", "Exit"), null, (_, _) => Application.Exit());
        menu.Opening += (_, _) => startWithWindows.Checked = AutostartPolicy.IsChecked(autostart.Status);
        using var tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Voicefall",
            ContextMenuStrip = menu,
            Visible = true,
        };

        CrashReporter.ReportIfAny(new ApiClient(Config.ApiBase));
        Application.Run();
    }
}
