/*
 * Exercises DesktopUpdateService against a feed held in a local folder. One test shows that a
 * blank feed URL makes the check log nothing. The other registers the process as an installed
 * 0.1.18 copy and builds a feed that holds a 0.2.0 full package. It then checks that the first
 * check downloads the package and leaves it pending for restart, while a second check only reports
 * the pending update.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using QPosDesktop;
using Velopack;
using Velopack.Locators;

namespace QPosDesktop.Tests;

public class DesktopUpdateServiceTests
{
    /// <summary>
    /// A fresh temp folder for each test run, holding both the packages folder and the feed.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "qpos-update-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Stands for a copy installed by Velopack. Velopack's net472 build takes every OS for Windows,
    /// and its start-up calls shell32.dll unless the AppUserModelId is null.
    /// </summary>
    private sealed class InstalledLocator(string packagesDir) : TestVelopackLocator("QPosDesktop", "0.1.18", packagesDir, null)
    {
        public override string? AppUserModelId => null;
    }

    // The locator is process-wide: it is set once, and the Velopack tests stay in this class.
    private static readonly Lazy<string> Installed = new(() =>
    {
        var packages = Path.Combine(Root, "packages");
        Directory.CreateDirectory(packages);
        // Running with this locator makes the process look installed; the Lazy makes sure this
        // happens only once, however many tests touch Installed.
        VelopackApp.Build().SetLocator(new InstalledLocator(packages)).Run();
        return packages;
    });

    private static string FeedWithRelease(string version)
    {
        // Each call writes into the same feed folder and rewrites releases.win.json, so the feed
        // lists only this version.
        var feed = Path.Combine(Root, "feed");
        Directory.CreateDirectory(feed);
        var fileName = $"QPosDesktop-{version}-full.nupkg";
        var package = Path.Combine(feed, fileName);
        // The package is a zip holding only a nuspec with the id and version.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var nuspec = new StreamWriter(zip.CreateEntry("QPosDesktop.nuspec").Open()))
            nuspec.Write($"<?xml version=\"1.0\"?><package><metadata><id>QPosDesktop</id><version>{version}</version></metadata></package>");

        var bytes = File.ReadAllBytes(package);
        using var sha1 = SHA1.Create();
        // The listing gives the package's SHA1 as hex without dashes, plus its exact size, both
        // taken from the file just written.
        var hash = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "");
        File.WriteAllText(Path.Combine(feed, "releases.win.json"),
            $"{{\"Assets\": [{{\"PackageId\": \"QPosDesktop\", \"Version\": \"{version}\", \"Type\": \"Full\", \"FileName\": \"{fileName}\", \"SHA1\": \"{hash}\", \"Size\": {bytes.Length}}}]}}");
        return feed;
    }

    [Fact]
    public async Task AnEmptyFeedUrlChecksNothing()
    {
        var log = new List<string>();
        // A whitespace-only URL counts as empty.
        await new DesktopUpdateService(new DesktopSettings { UpdateFeedUrl = " " }, log.Add).CheckAndPrepareUpdateAsync();
        Assert.Empty(log);
    }

    [Fact]
    public async Task AnAvailableUpdateIsDownloadedAndWaitsForTheRestart()
    {
        // Forces the installed-locator setup before the service looks for an installed app.
        _ = Installed.Value;
        var feed = FeedWithRelease("0.2.0");
        var log = new List<string>();
        var service = new DesktopUpdateService(new DesktopSettings { UpdateFeedUrl = feed }, log.Add);

        await service.CheckAndPrepareUpdateAsync();

        Assert.Equal("Desktop update available: 0.2.0. Downloading.", log.First());
        // The second-to-last line is the final progress report, just before the completion
        // message.
        Assert.Equal("Desktop update download progress: 100%.", log[log.Count - 2]);
        Assert.Equal("Desktop update downloaded. It will be applied on the next app restart.", log.Last());
        // A fresh UpdateManager on the same feed sees the downloaded 0.2.0 as pending restart.
        Assert.Equal("0.2.0", new UpdateManager(feed).UpdatePendingRestart?.Version.ToString());

        log.Clear();
        await service.CheckAndPrepareUpdateAsync();
        // The repeat check finds the pending update and logs only that.
        Assert.Equal(new[] { "Update already downloaded and will be applied on next restart: 0.2.0." }, log);
    }
}
