using System.Text.Json;
using System.Text.Json.Serialization;

namespace QPosDesktop;

public sealed class DesktopSettings
{
    public const int FixedPrintPort = 8010;
    public const string DefaultTextEncoding = "CP00858";
    public const string DefaultUpdateFeedUrl = "https://central-api.vendor.example/storage/desktop-updates";

    public string WebAppUrl { get; set; } = "";
    public int PrintPort { get; set; } = FixedPrintPort;
    public PrintRoutingMode PrintMode { get; set; }
    public string DefaultPrinterName { get; set; } = "";
    public string TextEncoding { get; set; } = DefaultTextEncoding;
    public string DeviceTokenProtected { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string UpdateFeedUrl { get; set; } = DefaultUpdateFeedUrl;
    /// <summary>
    /// Kept out of the file, so every fresh start needs RefreshSessionAsync; the other Auth fields
    /// are still saved.
    /// </summary>
    [JsonIgnore]
    public string AuthToken { get; set; } = "";
    public string AuthName { get; set; } = "";
    public string AuthRole { get; set; } = "";
    public string AuthPosId { get; set; } = "";
    public string AuthLanguage { get; set; } = "";

    public static string AppDirectory => AppContext.BaseDirectory.TrimEnd(
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar);

    public static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QPos",
        "Desktop");

    public static string ConfigPath => Path.Combine(ConfigDirectory, "settings.json");

    /// <summary>
    /// Search order: the current config file, then legacy files from newest to oldest. A bad file
    /// counts as missing. If nothing loads, the defaults are used and nothing is written.
    /// </summary>
    public static DesktopSettings Load()
    {
        var settings = TryLoad(ConfigPath);
        if (settings is not null)
        {
            return settings;
        }

        foreach (var path in LegacyConfigPaths())
        {
            settings = TryLoad(path);
            if (settings is not null)
            {
                // A migrated file that cannot be saved is still used for this run; the search just
                // repeats on the next start.
                try
                {
                    settings.Save();
                }
                catch
                {
                }

                return settings;
            }
        }

        return new DesktopSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        // Whatever was loaded or set, the port and encoding are reset to the fixed values before
        // writing.
        PrintPort = FixedPrintPort;
        TextEncoding = DefaultTextEncoding;

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        // The file is written to a temp file and then moved over the old one, so a crash never
        // leaves a half-written settings.json.
        var tempPath = ConfigPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this, options));
        File.Move(tempPath, ConfigPath, overwrite: true);
    }

    private static DesktopSettings? TryLoad(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<DesktopSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<string> LegacyConfigPaths()
    {
        // Case-insensitive set because Windows paths ignore case; the same file found twice is
        // tried only once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(AppDirectory, "settings.json"),
        };

        // Looks at the parent folder and every folder next to the app's folder, so a settings file
        // left by an install in a sibling folder can still be picked up.
        var appRoot = Directory.GetParent(AppDirectory)?.FullName;
        if (!string.IsNullOrWhiteSpace(appRoot) && Directory.Exists(appRoot))
        {
            candidates.Add(Path.Combine(appRoot, "settings.json"));

            try
            {
                foreach (var directory in Directory.EnumerateDirectories(appRoot))
                {
                    candidates.Add(Path.Combine(directory, "settings.json"));
                }
            }
            catch
            {
            }
        }

        return candidates
            .Where(path => !string.Equals(path, ConfigPath, StringComparison.OrdinalIgnoreCase))
            .Where(File.Exists)
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path));
    }

    public Uri GetWebAppUri()
    {
        var value = WebAppUrl.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Web app URL is not configured.");
        }

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // A bare host such as "shop.example.com" is taken to mean https.
            value = "https://" + value;
        }

        return new Uri(value);
    }

    public Uri GetKioskWebAppUri()
    {
        var builder = new UriBuilder(GetWebAppUri())
        {
            Path = "/",
            Query = "",
            Fragment = "/pos",
        };

        return builder.Uri;
    }

    public bool HasWebAppUrl() => !string.IsNullOrWhiteSpace(WebAppUrl);

    public string GetTenant()
    {
        var host = GetWebAppUri().Host;
        var parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Everything before the last two labels is the tenant: "shop.pos.example.com" gives
        // "shop.pos". Hosts with two labels or fewer, including localhost and IPs treated as
        // hosts, fall back to the fixed tenant.
        return parts.Length > 2 ? string.Join(".", parts.Take(parts.Length - 2)) : "zenmerex";
    }

    public Uri GetApiUri()
    {
        var host = GetWebAppUri().Host;
        // Only the host decides the API: localhost goes to the local dev server, and every other
        // host goes to the one shared API, told apart by the X-Tenant header.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return new Uri("http://localhost:8000/");
        }

        return new Uri("https://api.vendor.example/");
    }

    public bool HasAuthSession() => !string.IsNullOrWhiteSpace(AuthToken);

    public bool HasDeviceToken() => !string.IsNullOrWhiteSpace(DeviceTokenProtected);

    public string GetDeviceToken() => SecretStore.Unprotect(DeviceTokenProtected);

    public void SetDeviceToken(string token) => DeviceTokenProtected = SecretStore.Protect(token);

    public void ClearAuthSession()
    {
        AuthToken = "";
        AuthName = "";
        AuthRole = "";
        AuthPosId = "";
        AuthLanguage = "";
    }

    /// <summary>
    /// Clears the device and the session; the caller must call Save for this to last.
    /// </summary>
    public void ClearDeviceActivation()
    {
        DeviceTokenProtected = "";
        DeviceName = "";
        DeviceId = "";
        ClearAuthSession();
    }

    public bool HasUpdateFeedUrl() => !string.IsNullOrWhiteSpace(UpdateFeedUrl);
}
