/*
 * Shows a small Citadel window with the version, the content folder and a button that updates an
 * older Citadel folder, and answers companion login discovery until the window closes.
 */
namespace RenviRex;

internal sealed class MainForm : Form
{
    private readonly CancellationTokenSource discovery = new();

    internal MainForm()
    {
        Text = $"Citadel {AppUpdater.CurrentVersion}";
        ClientSize = new Size(560, 110);
        Label content = new() { Text = $"Content: {CitadelLaunch.ContentDirectory}", AutoSize = true, Location = new Point(12, 16) };
        Button update = new() { Text = "Update an older Citadel folder…", AutoSize = true, Location = new Point(12, 56) };
        update.Click += async (_, _) => await CitadelLaunch.UpdateOlderFolderAsync(this);
        Controls.Add(content);
        Controls.Add(update);
        // No sign-in service runs here, so the window makes its own flow id.
        _ = CompanionLoginDiscovery.OfferAsync(Guid.NewGuid().ToString("N"), discovery.Token);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling ends the discovery offer started in the constructor, so requests sent after
        // closing get no reply.
        discovery.Cancel();
        base.OnFormClosing(e);
    }
}
