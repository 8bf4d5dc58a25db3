using System.Globalization;

namespace RenviRex;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The arguments that CitadelLaunch.RestartForUpdate passes to the release that replaces this one.
        if (args.Length == 3 && args[0] == "--install-update")
        {
            CitadelLaunch.InstallAndRestart(args[1], int.Parse(args[2], CultureInfo.InvariantCulture));
            return;
        }
        string? release = CitadelLaunch.FindInstalledRelease(AppUpdater.VersionsRoot("citadel"), Version.Parse(AppUpdater.CurrentVersion));
        if (release is not null)
        {
            CitadelLaunch.RestartForUpdate(release);
            return;
        }
        using Mutex singleInstance = new(false, CitadelLaunch.SingleInstanceMutex);
        bool acquired;
        // As in InstallAndRestart: an abandoned mutex is owned by this thread now.
        try { acquired = singleInstance.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) return;
        try
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
        finally { singleInstance.ReleaseMutex(); }
    }
}
