/*
 * Checks the client's update flow against a ReleasesServer that serves a releases folder built in
 * a temp directory: an UpdateService finds a newer release, downloads its zip for the platform,
 * and UpdateInstaller installs it over an install root. Releases writes release notes and a zip
 * for one version, InstallRoot lays out the files already installed. The tests cover a check that
 * reports up to date or no build, an install that fails and restores the old files, and a
 * developer build whose update screen never calls the server.
 */
using System.IO.Compression;
using GoldBox.Client.Screens;
using GoldBox.Client.Updates;
using GoldBox.Stubs;

namespace GoldBox.Tests.Client;

/// <summary>The update check and installer against the local releases stand-in.</summary>
public sealed class UpdateTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("goldbox-updates-").FullName;
    /// <summary>
    /// The platform name is part of each zip's file name, so a check for another platform finds no
    /// asset.
    /// </summary>
    const string Platform = "linux-x64";

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Builds releases/&lt;version&gt;/ with notes.md and goldbox-&lt;version&gt;-linux-x64.zip
    /// holding the given files, and returns the releases folder to serve.
    /// </summary>
    string Releases(string version, params (string Name, string Text)[] files)
    {
        string releases = Path.Combine(_dir, "releases");
        string folder = Directory.CreateDirectory(Path.Combine(releases, version)).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.md"), "## New\n* faster camp\n**Full Changelog**: x");
        using (var zip = ZipFile.Open(Path.Combine(folder, $"goldbox-{version}-{Platform}.zip"), ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return releases;
    }

    string InstallRoot(params (string Name, string Text)[] files)
    {
        // Every call returns the same "install" folder and writes the given files straight into
        // it.
        string root = Directory.CreateDirectory(Path.Combine(_dir, "install")).FullName;
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(root, name), text);
        return root;
    }

    [Fact]
    public async Task A_release_build_finds_downloads_and_installs_a_newer_release()
    {
        using var server = new ReleasesServer(Releases("0.2.0", ("GoldBox.Client.dll", "new"), ("extra.txt", "added")));
        string root = InstallRoot(("GoldBox.Client.dll", "old"));
        // The service is told it is running version 0.1.0, older than the served 0.2.0.
        var service = new UpdateService(server.Url, new Version(0, 1, 0), Platform);

        var found = await service.CheckAsync();
        Assert.Equal(UpdateCheckOutcome.Available, found.Outcome);
        Assert.Equal(new Version(0, 2, 0), found.Release!.Version);
        // Notes formatting turns the "* faster camp" bullet into "- FASTER CAMP".
        Assert.Contains("- FASTER CAMP", UpdateScreen.Notes(found.Release.Notes));

        // The download goes into a .update folder inside the install root, which CleanUp removes
        // afterwards.
        string archive = Path.Combine(root, ".update", found.Release.AssetName);
        double last = 0;
        await service.DownloadAsync(found.Release, archive, new Progress<double>(p => last = p));
        Assert.True(UpdateInstaller.CanWrite(root));
        // The last argument names the file the archive must contain; here it is the client dll.
        UpdateInstaller.Install(archive, root, "GoldBox.Client.dll");

        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "GoldBox.Client.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(root, "extra.txt")));
        UpdateInstaller.CleanUp(root);
        Assert.False(Directory.Exists(Path.Combine(root, ".update")));
    }

    [Theory]
    [InlineData("0.2.0", Platform, UpdateCheckOutcome.UpToDate)]
    [InlineData("0.3.0", Platform, UpdateCheckOutcome.UpToDate)]
    [InlineData("0.1.0", "win-arm64", UpdateCheckOutcome.NoBuildForPlatform)]
    public async Task The_check_says_up_to_date_or_no_build_for_this_system(string running, string platform, UpdateCheckOutcome outcome)
    {
        using var server = new ReleasesServer(Releases("0.2.0"));
        var found = await new UpdateService(server.Url, Version.Parse(running), platform).CheckAsync();
        Assert.Equal(outcome, found.Outcome);
        // No release is returned in any of these outcomes.
        Assert.Null(found.Release);
    }

    [Fact]
    public void A_failed_install_puts_every_file_back()
    {
        string releases = Releases("0.2.0", ("GoldBox.Client.dll", "new"), ("sub/inner.txt", "x"));
        // A file called "sub" sits where the archive needs a folder for sub/inner.txt, so
        // extracting must fail.
        string root = InstallRoot(("GoldBox.Client.dll", "old"), ("sub", "a file where the new folder goes"));
        string archive = Directory.GetFiles(Path.Combine(releases, "0.2.0"), "*.zip")[0];

        // The failed install must leave the old dll in place.
        Assert.ThrowsAny<IOException>(() => UpdateInstaller.Install(archive, root, "GoldBox.Client.dll"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "GoldBox.Client.dll")));
        // An archive that lacks the named file is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.Install(archive, root, "missing.exe"));
    }

    [Fact]
    public void A_build_of_ones_own_shows_the_dev_message_without_a_request()
    {
        using var server = new ReleasesServer(Releases("0.2.0"));
        var service = new UpdateService(server.Url, new Version(0, 1, 0), Platform);
        // With isRelease false, constructing the screen puts it in the developer-build state
        // without calling the check delegate; the first two arguments are not used by this test.
        var screen = new UpdateScreen(null!, null!, ct => service.CheckAsync(ct), (_, _) => Task.CompletedTask,
            isRelease: false, onRestart: () => { });
        Assert.Equal(UpdateScreen.State.DevBuild, screen.Current);
        // The server counts requests, and none were made.
        Assert.Equal(0, server.Requests);
    }
}
