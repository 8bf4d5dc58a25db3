/*
 * Replaces an older Citadel.exe with a newer verified release and restarts it, and also updates
 * older installation folders on request. A release counts as verified only when its executable
 * matches the size and SHA-256 in the citadel-launch.json manifest beside it. RestartForUpdate
 * starts the new executable with the running path and process id, and that copy then runs
 * InstallAndRestart. UpdateExecutable does the work for both paths: it checks versions, stages the
 * web and data content under .citadel-content/<major.minor>, then swaps in the executable through
 * a verified temporary copy. Paths that are reparse points are refused throughout.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RenviRex.Licensing;

namespace RenviRex;

internal static partial class CitadelLaunch
{
    internal const string Executable = "Citadel.exe";
    internal const string BackupExecutable = "Citadel.previous.exe";
    internal const string Manifest = "citadel-launch.json";
    internal const string SingleInstanceMutex = @"Global\Citadel.Desktop.5d845168-5787-4942-9237-da77315ce06f";
    internal static string ContentDirectory { get; } =
        ResolveContentDirectory(AppContext.BaseDirectory, AppUpdater.CurrentVersion);
    private const string ContentFolder = ".citadel-content";
    private static readonly string[] ContentDirectories = { "web", "data", "firmware", "profiles", "tools" };

    /// <summary>
    /// Returns folder/.citadel-content/&lt;version&gt; when that directory exists and falls back to
    /// folder itself, which serves folders that keep their content beside the executable.
    /// </summary>
    internal static string ResolveContentDirectory(string folder, string version)
    {
        string candidate = Path.Combine(folder, ContentFolder, version);
        return Directory.Exists(candidate) ? candidate : folder;
    }

    /// <summary>
    /// Runs the executable from its own folder so that relative paths resolve against that
    /// installation.
    /// </summary>
    private static ProcessStartInfo StartInfo(string path) =>
        new(path) { WorkingDirectory = Path.GetDirectoryName(path)! };

    internal static void RestartForUpdate(string source)
    {
        ProcessStartInfo start = StartInfo(source);
        string? current = Environment.ProcessPath;
        // The install arguments are passed only when the running file is named Citadel.exe.
        // Otherwise the source is started with no arguments and nothing gets replaced.
        if (current is not null && IsCitadelPath(current))
        {
            start.ArgumentList.Add("--install-update");
            start.ArgumentList.Add(current);
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        }
        using Process updater = Process.Start(start) ??
            throw new IOException("Could not start the Citadel update.");
    }

    /// <summary>
    /// destination is the old executable to overwrite; the replacement is this process's own file.
    /// </summary>
    internal static void InstallAndRestart(string destination, int previousPid)
    {
        try
        {
            Process? previous;
            // GetProcessById throws ArgumentException when the process has already exited, which
            // counts the same as a clean exit.
            try { previous = Process.GetProcessById(previousPid); }
            catch (ArgumentException) { previous = null; }
            using (previous)
            {
                // Waits up to 20 seconds for the old instance to close.
                if (previous is not null && !previous.WaitForExit(20000))
                    throw new IOException("Citadel did not close in time. Close it before trying the update again.");
            }
            using Mutex singleInstance = new(false, SingleInstanceMutex);
            bool acquired;
            // A zero timeout fails at once if any Citadel window still holds the mutex. An
            // abandoned mutex means its owner died, so it counts as acquired.
            try { acquired = singleInstance.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("Close the open Citadel window before trying the update again.");
            // The mutex is held only while the file is swapped and is released even if the swap
            // fails.
            try { UpdateExecutable(destination, Environment.ProcessPath!); }
            finally { singleInstance.ReleaseMutex(); }
            using Process replacement = Process.Start(StartInfo(destination)) ??
                throw new IOException("The update was installed. Open Citadel.exe to start it.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception)
        {
            // Only the listed exception types are reported in a box; any other exception
            // propagates.
            MessageBox.Show(ex.Message, "Could not restart Citadel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Returns the newest Citadel.exe under root whose folder version is above version (or equal
    /// when allowSameVersion is set) and which passes verification. Returns null when none
    /// qualifies or the folder can't be read.
    /// </summary>
    internal static string? FindInstalledRelease(string root, Version version, bool allowSameVersion = false)
    {
        try
        {
            if (!Directory.Exists(root)) return null;
            // Names that don't parse give a null version, which fails both comparisons and is
            // dropped. The rest are tried from highest to lowest, so an unverified newer folder
            // falls through to the next one.
            foreach ((string path, Version itemVersion) in Directory.EnumerateDirectories(root)
                .Select(path => (path, version: ReadDirectoryVersion(path)))
                .Where(item => item.version > version || allowSameVersion && item.version == version)
                .OrderByDescending(item => item.version))
            {
                string candidate = Path.Combine(path, Executable);
                if (IsVerifiedRelease(candidate, itemVersion))
                    return candidate;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Accepts names of the form &lt;major.minor&gt;-&lt;32 hex digits&gt;. For example,
    /// 2.3-&lt;guid&gt; gives 2.3, while 2.3.0-&lt;guid&gt; is rejected because ToString(2) gives
    /// "2.3", which doesn't equal "2.3.0".
    /// </summary>
    private static Version? ReadDirectoryVersion(string directory)
    {
        string name = Path.GetFileName(directory);
        int separator = name.IndexOf('-');
        if (separator < 0 || !Guid.TryParseExact(name[(separator + 1)..], "N", out _))
            return null;
        return Version.TryParse(name[..separator], out Version? parsed) && parsed.ToString(2) == name[..separator]
            ? parsed : null;
    }

    internal static async Task UpdateOlderFolderAsync(IWin32Window owner)
    {
        Version current = Version.Parse(AppUpdater.CurrentVersion);
        // The source is either an installed release at least as new as this one or, failing that,
        // this process's own executable when it verifies against the current version.
        string? source = FindInstalledRelease(AppUpdater.VersionsRoot("citadel"), current, allowSameVersion: true);
        if (source is null)
        {
            string? sameVersion = Environment.ProcessPath;
            if (sameVersion is not null && IsVerifiedRelease(sameVersion, current))
                source = sameVersion;
        }
        if (source is null)
        {
            MessageBox.Show(owner, "Install an update through Citadel before updating an older folder.",
                "Citadel update required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using OpenFileDialog picker = new()
        {
            Title = "Select Citadel.exe in the older folder",
            Filter = "Citadel executable|Citadel.exe",
            FileName = Executable,
            CheckFileExists = true
        };
        if (picker.ShowDialog(owner) != DialogResult.OK) return;
        try
        {
            string destination = picker.FileName;
            // The copy and hashing run on the thread pool so the dialog owner stays responsive.
            await Task.Run(() => UpdateExecutable(destination, source));
            AppUpdater.UpdateCitadelShortcut(destination, null);
            MessageBox.Show(owner, "Citadel.exe in that folder has been updated.",
                "Older Citadel folder updated", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            MessageBox.Show(owner, ex.Message, "Could not update the older folder",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static void UpdateExecutable(string destination, string source)
    {
        // Full paths make the name, link and folder checks act on the real locations.
        destination = Path.GetFullPath(destination);
        source = Path.GetFullPath(source);
        string folder = Path.GetDirectoryName(destination)!;
        if (!IsCitadelPath(destination) || IsLink(folder) || IsLink(destination))
            throw new IOException("Select Citadel.exe in an older installation folder.");
        FileVersionInfo target = FileVersionInfo.GetVersionInfo(destination);
        FileVersionInfo incoming = FileVersionInfo.GetVersionInfo(source);
        // The target must carry Citadel's product name and the fixed original file name, and must
        // be strictly older than the source. Equal versions are refused, so an update never
        // reinstalls the same build.
        if (target.ProductName != "Citadel" || target.OriginalFilename != "UdpPc2Sender.dll" ||
            !Version.TryParse(target.FileVersion, out Version? currentVersion) ||
            !Version.TryParse(incoming.FileVersion, out Version? requestedVersion) ||
            currentVersion >= requestedVersion)
            throw new IOException("Select a Citadel executable older than the installed release.");
        Version channelVersion = new(requestedVersion.Major, requestedVersion.Minor);
        if (!IsVerifiedRelease(source, channelVersion))
            throw new IOException("The update executable could not be verified.");
        string contentRoot = Path.Combine(folder, ContentFolder);
        Directory.CreateDirectory(contentRoot);
        if (IsLink(contentRoot)) throw new IOException("The Citadel content directory cannot be a link.");
        string finalContent = Path.Combine(contentRoot, channelVersion.ToString(2));
        // Content for a channel is built only once. Later runs reuse the existing folder, and it
        // is still validated below.
        if (!Directory.Exists(finalContent))
        {
            // Content is copied into a fresh GUID-named folder and moved into place only after
            // validation, so a partial copy never appears under the final name.
            string staging = Path.Combine(contentRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                string sourceFolder = Path.GetDirectoryName(source)!;
                foreach (string name in ContentDirectories)
                {
                    string directory = Path.Combine(sourceFolder, name);
                    if (Directory.Exists(directory)) CopyContent(new DirectoryInfo(directory), Path.Combine(staging, name));
                }
                ValidateContent(staging);
                Directory.Move(staging, finalContent);
            }
            finally
            {
                // After a successful Move the staging path is gone. This only removes what a
                // failed copy or validation left behind.
                if (Directory.Exists(staging) && !IsLink(staging)) Directory.Delete(staging, true);
            }
        }
        ValidateContent(finalContent);
        string temporary = Path.Combine(folder, $"Citadel-update-{Guid.NewGuid():N}.tmp");
        try
        {
            // The copy sits in the destination folder so File.Replace stays on one volume. The
            // copy is checked again in case the file changed after the first check.
            File.Copy(source, temporary);
            // The temporary file has no manifest next to it, so the source's manifest is passed
            // explicitly.
            if (!IsVerifiedRelease(temporary, channelVersion, Path.Combine(Path.GetDirectoryName(source)!, Manifest)))
                throw new IOException("The staged update executable could not be verified.");
            File.Replace(temporary, destination, null);
        }
        finally { File.Delete(temporary); }
        RemoveLegacyBackup(folder, requestedVersion);
    }

    /// <summary>
    /// Deletes Citadel.previous.exe only if it identifies as Citadel and is older than the version
    /// just installed. Read or delete errors leave it in place.
    /// </summary>
    private static void RemoveLegacyBackup(string folder, Version installedVersion)
    {
        string backup = Path.Combine(folder, BackupExecutable);
        try
        {
            if (!File.Exists(backup) || IsLink(backup)) return;
            FileVersionInfo old = FileVersionInfo.GetVersionInfo(backup);
            if (old.ProductName == "Citadel" &&
                old.OriginalFilename == "UdpPc2Sender.dll" &&
                Version.TryParse(old.FileVersion, out Version? oldVersion) &&
                oldVersion < installedVersion)
                File.Delete(backup);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies a directory tree recursively and stops with an error at any linked file or directory.
    /// CopyTo doesn't overwrite, which the empty staging folder allows.
    /// </summary>
    private static void CopyContent(DirectoryInfo source, string destination)
    {
        if ((source.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The update contains a linked directory.");
        Directory.CreateDirectory(destination);
        foreach (FileInfo file in source.EnumerateFiles())
        {
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The update contains a linked file.");
            file.CopyTo(Path.Combine(destination, file.Name));
        }
        foreach (DirectoryInfo directory in source.EnumerateDirectories())
            CopyContent(directory, Path.Combine(destination, directory.Name));
    }

    /// <summary>
    /// A content folder is accepted only if it holds these five files and is not itself a link.
    /// </summary>
    private static void ValidateContent(string folder)
    {
        if (IsLink(folder) ||
            !File.Exists(Path.Combine(folder, "web", "index.html")) ||
            !File.Exists(Path.Combine(folder, "web", "activate.html")) ||
            !File.Exists(Path.Combine(folder, "web", "app.js")) ||
            !File.Exists(Path.Combine(folder, "web", "attachment-catalog.json")) ||
            !File.Exists(Path.Combine(folder, "data", "operator-profiles.json")))
            throw new IOException("The Citadel update is missing required app files.");
    }

    private static bool IsVerifiedRelease(string path, Version version, string? manifest = null)
    {
        manifest ??= Path.Combine(Path.GetDirectoryName(path)!, Manifest);
        try
        {
            // A missing file, a missing manifest or either one being a link all count as
            // unverified.
            if (!File.Exists(path) || !File.Exists(manifest) || IsLink(path) || IsLink(manifest)) return false;
            LaunchRelease? release = JsonSerializer.Deserialize<LaunchRelease>(File.ReadAllText(manifest), LicenseCrypto.Json);
            // The size is compared before hashing, so a file of the wrong length is rejected
            // without being read.
            if (release is null || release.Channel != "citadel" || release.Version != version.ToString(2) ||
                release.Size != new FileInfo(path).Length)
                return false;
            using SHA256 sha256 = SHA256.Create();
            using FileStream executable = File.OpenRead(path);
            // Builds the digest as uppercase hex without separators; the comparison ignores case.
            string hash = BitConverter.ToString(sha256.ComputeHash(executable)).Replace("-", "");
            return string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    private static bool IsCitadelPath(string path) =>
        string.Equals(Path.GetFileName(path), Executable, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// File.GetAttributes throws when the path doesn't exist, so callers must only pass existing
    /// paths.
    /// </summary>
    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// The shape of citadel-launch.json.
    /// </summary>
    private sealed record LaunchRelease(string Channel, string Version, string Sha256, long Size);
}
