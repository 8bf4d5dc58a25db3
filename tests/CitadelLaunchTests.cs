/*
 * Tests CitadelLaunch's content lookup, its search for a newer installed release, and its in-place
 * update of an older executable. Each test builds folders under a fresh temp root. Release copies
 * the current test build as Citadel.exe with a manifest and content files, while OlderInstall
 * copies a different build. Dispose deletes the root afterwards.
 */
using System.Security.Cryptography;
using RenviRex;
using Xunit;

public sealed class CitadelLaunchTests : IDisposable
{
    private static readonly string Build = typeof(CitadelLaunch).Assembly.Location;
    /// <summary>
    /// Its bytes differ from Build, so a test can tell whether a destination was overwritten.
    /// </summary>
    private static readonly string OlderBuild = Path.Combine(AppContext.BaseDirectory, "older", "UdpPc2Sender.dll");
    private static readonly string[] ContentFiles =
        { "web/index.html", "web/activate.html", "web/app.js", "web/attachment-catalog.json", "data/operator-profiles.json" };
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own unique root, which
    /// Dispose removes.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    // Lays out a release of the current build as Citadel.exe with its manifest and content files.
    private string Release(string folder, string version, string? sha256 = null, long? size = null, int contentFiles = 5)
    {
        string directory = Path.Combine(root, folder);
        Directory.CreateDirectory(directory);
        string executable = Path.Combine(directory, CitadelLaunch.Executable);
        File.Copy(Build, executable);
        using (SHA256 hash = SHA256.Create())
            sha256 ??= BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(executable))).Replace("-", "").ToLowerInvariant();
        // An empty version writes no manifest at all, which gives a release folder without one.
        if (version.Length > 0)
            File.WriteAllText(Path.Combine(directory, CitadelLaunch.Manifest),
                $$"""{"channel":"citadel","version":"{{version}}","sha256":"{{sha256}}","size":{{size ?? new FileInfo(executable).Length}}}""");
        // Fewer than five content files gives an incomplete release; the default writes all of
        // them.
        foreach (string file in ContentFiles.Take(contentFiles))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, file))!);
            File.WriteAllText(Path.Combine(directory, file), file);
        }
        return executable;
    }

    private string OlderInstall(string folder, string name = CitadelLaunch.Executable)
    {
        Directory.CreateDirectory(Path.Combine(root, folder));
        string executable = Path.Combine(root, folder, name);
        File.Copy(OlderBuild, executable);
        return executable;
    }

    [Fact]
    public void ContentIsReadFromVersionedFolderElseInstallFolder()
    {
        Directory.CreateDirectory(root);
        Assert.Equal(root, CitadelLaunch.ResolveContentDirectory(root, "1.4"));
        string versioned = Directory.CreateDirectory(Path.Combine(root, ".citadel-content", "1.4")).FullName;
        Assert.Equal(versioned, CitadelLaunch.ResolveContentDirectory(root, "1.4"));
    }

    [Fact]
    public void FindInstalledReleaseReturnsHighestVerifiedNewerRelease()
    {
        string guid = Guid.NewGuid().ToString("N");
        Release($"1.4-{guid}", "1.4");
        string expected = Release($"1.5-{guid}", "1.5");
        Release($"1.6-{guid}", "1.6", sha256: new string('0', 64));
        Release($"1.7-{guid}", "1.7", size: 1);
        Release($"1.8-{guid}", "");
        Release($"1.9-{guid}", "1.4");
        Release($"2.0.0-{guid}", "2.0");
        Release($"02.0-{guid}", "2.0");
        Release("2.0-notaguid", "2.0");

        // Only the 1.5 folder is expected. 1.4 is not newer, 1.6 and 1.7 carry a hash or size set
        // by the test instead of computed from the file, 1.8 has no manifest, 1.9's manifest says
        // 1.4, and the last three folder names are not in the version-guid form.
        Assert.Equal(expected, CitadelLaunch.FindInstalledRelease(root, new Version(1, 4)));
        // With 1.5 as current nothing qualifies, but allowSameVersion lets the 1.5 release itself
        // be returned.
        Assert.Null(CitadelLaunch.FindInstalledRelease(root, new Version(1, 5)));
        Assert.Equal(expected, CitadelLaunch.FindInstalledRelease(root, new Version(1, 5), allowSameVersion: true));
        // A missing root yields null rather than an exception.
        Assert.Null(CitadelLaunch.FindInstalledRelease(Path.Combine(root, "missing"), new Version(1, 4)));
    }

    [Fact]
    public void UpdateExecutableReplacesOlderBuildAndCopiesContent()
    {
        string destination = OlderInstall("old");
        // A leftover backup is planted so the test can check that a successful update removes it.
        File.Copy(OlderBuild, Path.Combine(root, "old", CitadelLaunch.BackupExecutable));
        string source = Release("new", "1.4");

        CitadelLaunch.UpdateExecutable(destination, source);

        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(destination));
        foreach (string file in ContentFiles)
            Assert.True(File.Exists(Path.Combine(root, "old", ".citadel-content", "1.4", file)), file);
        Assert.False(File.Exists(Path.Combine(root, "old", CitadelLaunch.BackupExecutable)));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "old"), "Citadel-update-*.tmp"));
    }

    [Fact]
    public void UpdateExecutableRefusesAndLeavesDestinationAsItWas()
    {
        string source = Release("new", "1.4");
        string older = OlderInstall("old");
        (string Destination, string Source)[] refused =
        {
            (OlderInstall("renamed", "Other.exe"), source),
            (Release("same", "1.4"), source),
            (older, Release("incomplete", "1.4", contentFiles: 4)),
            (older, Release("mismatch", "1.4", size: 1)),
        };
        // The four refusals are a destination not named Citadel.exe, a destination that is already
        // the same build, a source with four of five content files, and a manifest size that does
        // not match. Each must throw IOException and leave the destination's bytes unchanged.
        foreach ((string destination, string from) in refused)
        {
            byte[] before = File.ReadAllBytes(destination);
            Assert.Throws<IOException>(() => CitadelLaunch.UpdateExecutable(destination, from));
            Assert.Equal(before, File.ReadAllBytes(destination));
        }
        // No content folder may be left behind by any refused update.
        Assert.False(Directory.Exists(Path.Combine(root, "old", ".citadel-content", "1.4")));
    }
}
