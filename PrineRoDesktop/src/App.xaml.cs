using System.Windows;
using Forms = System.Windows.Forms;

namespace PrineRo.Desktop;

public partial class App : Application
{
    /// <summary>
    /// True only for "PrineRoDesktop --design-preview &lt;folder&gt;". MainWindow and PrineRoApi read
    /// it to keep a preview away from the service and from the user's files.
    /// </summary>
    public static bool DesignPreview { get; private set; }
    Forms.NotifyIcon? _tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The flag is set before the window is made, because MainWindow's constructor reads it.
        DesignPreview = e.Args is ["--design-preview", _];
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (!DesignPreview) return;
        // The preview renders its pages into the folder and then ends the program.
        await window.RenderDesignPreview(e.Args[1]);
        Shutdown();
    }

    /// <summary>
    /// Shows the service state in the notification area. The icon is made on the first call, so a
    /// start that never reaches the service shows none.
    /// </summary>
    public void UpdateTrayStatus(bool online, string status)
    {
        _tray ??= new Forms.NotifyIcon { Visible = true };
        // System icons keep the program free of art: the warning icon marks a service not reached.
        _tray.Icon = online ? System.Drawing.SystemIcons.Application : System.Drawing.SystemIcons.Warning;
        _tray.Text = "PrineRo: " + (online ? status : "offline, " + status);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing removes the icon at once instead of leaving it until the mouse passes over it.
        _tray?.Dispose();
        base.OnExit(e);
    }
}
