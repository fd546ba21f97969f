using System;
using System.Windows;
using System.Windows.Threading;
using LorvaLin.Drive.Config.ViewModels;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Für den Neustart nach einem System-Update anmelden (ohne Argumente).
        LorvaLin.Drive.Core.RestartRegistration.Register(null);

        // Vom Selbsttest genutzt, um die Agentik-Seiten in beiden Farbthemen
        // zu rendern, ohne die Darstellung am laufenden Arbeitsplatz umzuschalten.
        if (e.Args is ["--selbsttest", _, var theme])
        {
            // Only the three-argument form sets a theme; any value other than "dunkel" gives the
            // light theme.
            AppTheme.Forced = theme == "dunkel"
                ? Wpf.Ui.Appearance.ApplicationTheme.Dark
                : Wpf.Ui.Appearance.ApplicationTheme.Light;
        }

        // Die Bildschirmfotos folgen immer dem hellen Darstellungsmodell
        // (nur bei einem Screenshot-Aufruf).
        if (e.Args.Length == 2 && e.Args[0] is "--screenshots" or "--screenshots-express")
        {
            // Must run before AppTheme.Initialize, which reads Forced once to choose between the
            // fixed theme and the system theme.
            AppTheme.Forced = Wpf.Ui.Appearance.ApplicationTheme.Light;
        }

        AppTheme.Initialize();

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

        // Test-Modus:
        // --selbsttest <ausgabedatei> [<farbthema>]
        // (Bildschirmfotos sind mit --screenshots oben herausgezogen.)
        if (e.Args.Length is 2 or 3 && e.Args[0] == "--selbsttest")
        {
            // The optional third argument was already used as the theme above.
            Shutdown(SelfTest.Run(e.Args[1]));
            return;
        }

        // Test-/Übergabe-Modus zum Mitschnitt der Agentik.
        // Siehe SelfTest.RunScenario.
        if (e.Args.Length >= 3 && e.Args[0] == "--szenario")
        {
            // Everything from the third argument on goes to the scenario, so there is at least one
            // item.
            Shutdown(SelfTest.RunScenario(e.Args[1], e.Args[2..]));
            return;
        }

        // Unerwartete Fehler der Oberfläche melden, statt die App zu beenden.
        DispatcherUnhandledException += static (_, args) =>
        {
            MessageBox.Show(
                $"Unerwarteter Fehler in den LorvaLin.Drive-Einstellungen:\n\n{args.Exception.Message}",
                "LorvaLin.Drive Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking it handled keeps the dispatcher running. The test and screenshot modes above
            // exit before this handler is attached.
            args.Handled = true;
        };

        if (e.Args is ["--selbsttest-assistent", var localStateDir])
        {
            Shutdown(SelfTest.RunWizard(localStateDir));
            return;
        }

        var model = new MainViewModel(LocalConfigStore.Default, null);
        // --als-administrator: mit der Verbindungsseite beginnen.
        if (e.Args.Contains("--als-administrator"))
        {
            model.SelectedPage = model.Connection;
        }
        var window = new MainWindow(model);
        MainWindow = window;
        window.Show();

        if (model.IsFirstRun || e.Args.Contains("--assistent"))
        {
            // ApplicationIdle holds the wizard back until the main window has rendered; OnStartup
            // returns without waiting for the dialog.
            window.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Func<bool?>(() =>
                {
                    var wizard = new WizardWindow(new WizardViewModel(model)) { Owner = window };
                    return wizard.ShowDialog();
                }));
        }
    }
}
