using System.Diagnostics;
using System.Windows;

namespace Solmerex.Player;

/// <summary>
/// The entry point. A start first settles and applies the shell's own update (the installer needs
/// this process gone), and only then shows the kiosk window. The hedge launcher's
/// --update-relaunch start shows no window at all: it only watches the installer.
/// </summary>
public partial class App : Application
{
    internal const string UpdateRelaunchArg = "--update-relaunch";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains(UpdateRelaunchArg))
        {
            ExeUpdateRelaunchGuard.RunWait();
            Environment.Exit(0);
            return;
        }
        ExeUpdater.ResolveAppliedMarker();
        if (ExeUpdater.ApplyPendingIfAny())
        {
            // The installer replaces this exe; the hedge brings the kiosk back if Windows does not.
            ExeUpdateRelaunchGuard.Arm();
            Environment.Exit(0);
            return;
        }
        OutageJournalSources.Start(MachineFacts.RebootCount,
            () => new WindowsBundleManager().ActiveCoreVersion() ?? Solmerex.Player.MainWindow.ShellVersion());
        OutageJournal.App("start");
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>Starts a fresh player and shuts this one down. Callable from any thread.</summary>
    public static void Relaunch()
    {
        try { OutageJournal.App("relaunch"); } catch { }
        KioskCloseGuard.AllowClose();
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe)) Process.Start(KioskLaunch.BuildShellLaunch(exe));
        }
        catch
        {
        }
        var app = Current;
        if (app == null) Environment.Exit(0);
        else app.Dispatcher.BeginInvoke(() => app.Shutdown());
    }
}
