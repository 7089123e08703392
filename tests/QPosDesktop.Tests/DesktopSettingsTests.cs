/*
 * Checks how DesktopSettings persists its values and handles addresses. Saving and reloading keeps
 * most fields, but PrintPort and TextEncoding come back as fixed values, and the session token is
 * dropped while the protected device token is kept. A settings.json beside the app is adopted when
 * the per-user file is missing or corrupt, while a newer settings.json in a sibling program's
 * folder is not. The last test shows how the web app address yields the kiosk URL, the tenant and
 * the API address.
 */
using System.IO;
using QPosDesktop;

namespace QPosDesktop.Tests;

public class DesktopSettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsTheSettingsAndForcesPortAndEncoding()
    {
        // Starts with no per-user file, so Load below can only see what these saves wrote.
        File.Delete(DesktopSettings.ConfigPath);
        var settings = new DesktopSettings { WebAppUrl = "https://demo.pos-one.example", PrintMode = PrintRoutingMode.FixedPrinter, AuthToken = "session-1", AuthName = "Ana" };
        settings.SetDeviceToken("device-token-1");
        settings.Save();
        // These values change after the first Save, so the second Save must overwrite the existing
        // file.
        settings.DefaultPrinterName = "Kitchen";
        settings.PrintPort = 9999;
        settings.TextEncoding = "utf-8";
        settings.Save();

        var loaded = DesktopSettings.Load();

        Assert.Equal(("https://demo.pos-one.example", PrintRoutingMode.FixedPrinter, "Kitchen", "Ana"),
            (loaded.WebAppUrl, loaded.PrintMode, loaded.DefaultPrinterName, loaded.AuthName));
        // Port and encoding come back as 8010 and CP00858, whatever was saved.
        Assert.Equal((8010, "CP00858"), (loaded.PrintPort, loaded.TextEncoding));
        Assert.Equal("device-token-1", loaded.GetDeviceToken());
        // The session token is not restored from the file, though the user name is.
        Assert.Equal("", loaded.AuthToken);
    }

    [Fact]
    public void SettingsBesideTheAppAreAdoptedWhenTheUserFileIsMissingOrCorruptButNotAnotherProgramsFile()
    {
        var legacy = Path.Combine(DesktopSettings.AppDirectory, "settings.json");
        File.WriteAllText(legacy, "{\"ApiUrl\": \"http://localhost:8000/\"}");
        var otherProgram = Path.Combine(Path.GetDirectoryName(DesktopSettings.AppDirectory)!, "OtherProgram");
        Directory.CreateDirectory(otherProgram);
        File.WriteAllText(Path.Combine(otherProgram, "settings.json"), "{\"theme\": \"dark\"}");
        // The other program's file is made an hour newer than the app's own file, and it must
        // still be ignored.
        File.SetLastWriteTimeUtc(Path.Combine(otherProgram, "settings.json"), DateTime.UtcNow.AddHours(1));
        try
        {
            File.Delete(DesktopSettings.ConfigPath);
            Assert.Equal("http://localhost:8000/", DesktopSettings.Load().ApiUrl);
            // Adopting the file beside the app also writes its contents to the per-user path.
            Assert.Contains("http://localhost:8000/", File.ReadAllText(DesktopSettings.ConfigPath));

            // A corrupt per-user file also falls back to the file beside the app.
            File.WriteAllText(DesktopSettings.ConfigPath, "{ not json");
            Assert.Equal("http://localhost:8000/", DesktopSettings.Load().ApiUrl);
        }
        finally
        {
            File.Delete(legacy);
            Directory.Delete(otherProgram, true);
        }
    }

    [Fact]
    public void TheWebAppAddressGivesTheKioskPageTheTenantAndTheApi()
    {
        // Surrounding spaces, the path and the query are dropped and a missing scheme becomes
        // https. The kiosk URL is the host with #/pos, and the tenant is the host without its last
        // two labels.
        var settings = new DesktopSettings { WebAppUrl = " a.b.pos-one.example/admin?x=1 " };
        Assert.Equal("https://a.b.pos-one.example/#/pos", settings.GetKioskWebAppUri().AbsoluteUri);
        Assert.Equal("a.b", settings.GetTenant());
        // With no ApiUrl set, the API address comes from a built-in default; an explicit ApiUrl
        // takes over.
        Assert.Equal("https://api.zenmerex.example/", settings.GetApiUri().AbsoluteUri);

        settings.ApiUrl = "http://localhost:8000/";
        Assert.Equal("http://localhost:8000/", settings.GetApiUri().AbsoluteUri);

        var local = new DesktopSettings { WebAppUrl = "http://localhost:9000" };
        // A localhost web app gets a fixed tenant name and a local API on port 8000.
        Assert.Equal(("zenmerex", "http://localhost:8000/"), (local.GetTenant(), local.GetApiUri().AbsoluteUri));
    }
}
