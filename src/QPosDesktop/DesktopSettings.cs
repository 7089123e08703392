/*
 * Holds the desktop shell's settings as a JSON object stored in settings.json under local
 * application data. It also turns the stored web URL into the web app, kiosk, tenant and API
 * addresses. Load tries that file first, then settings.json files beside the executable, in its
 * parent folder and in sibling folders, newest first. It adopts the first one that differs from
 * the defaults and saves it to the current path. Save forces the print port and text encoding
 * constants and writes through a temporary file. The device token is stored only in its
 * SecretStore.Protect form, and the auth token is never serialized.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QPosDesktop;

public sealed class DesktopSettings
{
    /// <summary>
    /// Save resets PrintPort to this value, so a different port in a loaded file lasts only until
    /// the next save.
    /// </summary>
    public const int FixedPrintPort = 8010;
    /// <summary>
    /// Save also writes this back over TextEncoding, whatever value was loaded.
    /// </summary>
    public const string DefaultTextEncoding = "CP00858";
    public const string DefaultUpdateFeedUrl = "https://central-api.zenmerex.example/storage/desktop-updates";

    public string WebAppUrl { get; set; } = "";
    public PrintRoutingMode PrintMode { get; set; }
    public int PrintPort { get; set; } = FixedPrintPort;
    public string DefaultPrinterName { get; set; } = "";
    public string TextEncoding { get; set; } = DefaultTextEncoding;
    public string DeviceTokenProtected { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string UpdateFeedUrl { get; set; } = DefaultUpdateFeedUrl;
    /// <summary>
    /// Points the device calls at another API; empty keeps the rule in GetApiUri.
    /// </summary>
    public string ApiUrl { get; set; } = "";

    /// <summary>
    /// Save never writes this and Load never reads it, so each process starts with an empty token
    /// and HasAuthSession false.
    /// </summary>
    [JsonIgnore]
    public string AuthToken { get; set; } = "";

    public string AuthName { get; set; } = "";
    public string AuthRole { get; set; } = "";
    public string AuthPosId { get; set; } = "";
    public string AuthLanguage { get; set; } = "";

    /// <summary>
    /// The trailing separator is trimmed because Directory.GetParent on a path ending in a
    /// separator returns that same folder instead of the one above it.
    /// </summary>
    public static string AppDirectory => AppContext.BaseDirectory
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    public static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QPos",
        "Desktop");
    public static string ConfigPath => Path.Combine(ConfigDirectory, "settings.json");

    public static DesktopSettings Load()
    {
        var current = TryLoad(ConfigPath);
        if (current is not null)
            return current;

        // Once a legacy file is saved to ConfigPath, later loads find it there and stop searching.
        foreach (var legacyPath in LegacyConfigPaths())
        {
            var legacy = TryLoad(legacyPath);
            // Another program's settings.json holds none of these settings and reads as the
            // defaults, so it is passed over.
            if (legacy is null || JsonSerializer.Serialize(legacy) == JsonSerializer.Serialize(new DesktopSettings()))
                continue;

            try { legacy.Save(); } catch { /* keep using loaded settings */ }
            return legacy;
        }

        // With no usable file anywhere, defaults are returned without being saved.
        return new DesktopSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        PrintPort = FixedPrintPort;
        TextEncoding = DefaultTextEncoding;
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Writing to a .tmp file first means an interrupted write leaves the existing
        // settings.json whole. File.Replace needs an existing destination, so the first save uses
        // File.Move instead.
        var tempPath = ConfigPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this, options));
        if (File.Exists(ConfigPath))
            File.Replace(tempPath, ConfigPath, null);
        else
            File.Move(tempPath, ConfigPath);
    }

    /// <summary>
    /// Returns null for a missing file, a read failure or invalid JSON, so Load treats all three
    /// alike and moves on.
    /// </summary>
    private static DesktopSettings? TryLoad(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            return JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<string> LegacyConfigPaths()
    {
        // The case-insensitive set means a file reached by paths differing only in case is tried
        // once. The app folder, which also appears among the parent's subfolders, is added only
        // once.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(AppDirectory, "settings.json") };
        var parent = Directory.GetParent(AppDirectory)?.FullName;
        // Without a usable parent folder, only the file beside the executable is a candidate, and
        // it is not sorted.
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
            return paths.Where(path => !string.Equals(path, ConfigPath, StringComparison.OrdinalIgnoreCase)).Where(File.Exists);

        paths.Add(Path.Combine(parent, "settings.json"));
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(parent))
                paths.Add(Path.Combine(directory, "settings.json"));
        }
        catch
        {
            // Settings discovery is best-effort.
        }

        // The current config file is excluded and the newest write time comes first, so the most
        // recently used copy wins.
        return paths
            .Where(path => !string.Equals(path, ConfigPath, StringComparison.OrdinalIgnoreCase))
            .Where(File.Exists)
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path));
    }

    public Uri GetWebAppUri()
    {
        var value = WebAppUrl.Trim();
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("Web app URL is not configured.");

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = "https://" + value;
        }

        return new Uri(value);
    }

    public Uri GetKioskWebAppUri()
    {
        // Keeps scheme, host and port, and replaces the path with "/", clears the query and sets
        // the fragment. A configured URL with path /app and a query therefore opens the root page
        // at fragment #/pos.
        var builder = new UriBuilder(GetWebAppUri())
        {
            Path = "/",
            Query = "",
            Fragment = "/pos"
        };

        return builder.Uri;
    }

    public bool HasWebAppUrl()
    {
        return !string.IsNullOrWhiteSpace(WebAppUrl);
    }

    public string GetTenant()
    {
        // Everything left of the last two host labels: "a.b.example.com" gives "a.b", and a host
        // with two labels or fewer gives "zenmerex".
        var parts = GetWebAppUri().Host.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        // Throws like GetWebAppUri when WebAppUrl is empty.
        return parts.Length <= 2 ? "zenmerex" : string.Join(".", parts.Take(parts.Length - 2));
    }

    public Uri GetApiUri()
    {
        if (!string.IsNullOrWhiteSpace(ApiUrl))
            return new Uri(ApiUrl.Trim());

        // ApiUrl is used as typed with no scheme added. Otherwise the choice depends on the web
        // host, and an empty WebAppUrl makes this call throw.
        return string.Equals(GetWebAppUri().Host, "localhost", StringComparison.OrdinalIgnoreCase)
            ? new Uri("http://localhost:8000/")
            : new Uri("https://api.zenmerex.example/");
    }

    public bool HasAuthSession()
    {
        return !string.IsNullOrWhiteSpace(AuthToken);
    }

    public bool HasDeviceToken()
    {
        return !string.IsNullOrWhiteSpace(DeviceTokenProtected);
    }

    public string GetDeviceToken()
    {
        return SecretStore.Unprotect(DeviceTokenProtected);
    }

    public void SetDeviceToken(string token)
    {
        DeviceTokenProtected = SecretStore.Protect(token);
    }

    public void ClearAuthSession()
    {
        AuthToken = "";
        AuthName = "";
        AuthRole = "";
        AuthPosId = "";
        AuthLanguage = "";
    }

    /// <summary>
    /// Clearing the activation also empties the auth session fields.
    /// </summary>
    public void ClearDeviceActivation()
    {
        DeviceTokenProtected = "";
        DeviceName = "";
        DeviceId = "";
        ClearAuthSession();
    }

    public bool HasUpdateFeedUrl()
    {
        return !string.IsNullOrWhiteSpace(UpdateFeedUrl);
    }
}
