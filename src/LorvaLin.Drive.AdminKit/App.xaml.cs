using System.Windows;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Start des Admin-Kits: ohne Argument die Übersicht, mit einem Werkzeugschlüssel (etwa „diagnose“) gleich
/// dieses Werkzeug; --screenshots bzw. --screenshots-express mit einem Ordner erzeugen die Bildschirmfotos.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args is ["--screenshots", var shotDir])
        {
            Shutdown(ScreenshotMode.Run(shotDir));
            return;
        }

        if (e.Args is ["--screenshots-express", var expressDir])
        {
            Shutdown(ScreenshotMode.RunExpress(expressDir));
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (e.Args is [var key] && AdminKit.MainWindow.Tools.Any(t => t.Key == key && t.IsAvailable))
            window.Open(key);
    }
}
