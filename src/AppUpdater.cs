/*
 * Reports the running build's major.minor version, finds the per-user folder that holds releases
 * of a channel, and writes a desktop Citadel.url shortcut that points at a given executable and
 * icon.
 */
namespace RenviRex;

internal static class AppUpdater
{
    internal static string CurrentVersion { get; } = typeof(AppUpdater).Assembly.GetName().Version!.ToString(2);

    internal static string VersionsRoot(string channel) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRex", "versions", channel);

    internal static void UpdateCitadelShortcut(string executable, string? icon)
    {
        // A plain-text Internet Shortcut, so no COM is needed to write it.
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        Directory.CreateDirectory(desktop);
        File.WriteAllLines(Path.Combine(desktop, "Citadel.url"), new[]
        {
            "[InternetShortcut]",
            $"URL={new Uri(Path.GetFullPath(executable)).AbsoluteUri}",
            $"IconFile={icon ?? executable}",
            "IconIndex=0"
        });
    }
}
