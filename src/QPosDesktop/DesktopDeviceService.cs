/*
 * Activates this desktop as a device on the server API and later exchanges the stored device token
 * for a user session, writing every result into the shared settings object. Activation must come
 * first, because the session refresh returns false without a network call when no device token is
 * stored. Both calls post JSON through a new client built from the settings' base address and
 * tenant header. A failed status is turned into an exception carrying the server's message. A
 * refreshed session is accepted only after a second, authorized request succeeds.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace QPosDesktop;

public sealed class DesktopDeviceService
{
    private readonly DesktopSettings _settings;

    public DesktopDeviceService(DesktopSettings settings)
    {
        _settings = settings;
    }

    public async Task ActivateAsync(string activationCode, string deviceName, CancellationToken cancellationToken = default)
    {
        // Whitespace-only codes are rejected here, before any request is sent.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            throw new InvalidOperationException("Activation code is required.");
        }

        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync("desktop/activate", new
        {
            activation_code = activationCode,
            device_name = deviceName,
        }, cancellationToken);
        // The body is read before the status check so the error path can surface the server's
        // message.
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadErrorMessage(body));
        }

        // The lookups for data, device and device_token all run before any setting is written, so
        // a successful reply missing one of them throws and leaves the settings unchanged.
        using var document = JsonDocument.Parse(body);
        var data = document.RootElement.GetProperty("data");
        var device = data.GetProperty("device");
        _settings.SetDeviceToken(data.GetProperty("device_token").GetString() ?? "");
        _settings.DeviceId = ReadString(device, "id");
        _settings.DeviceName = ReadString(device, "name");
        // If the server's name is missing, null or blank, the name the caller supplied is kept
        // instead.
        if (string.IsNullOrWhiteSpace(_settings.DeviceName))
        {
            _settings.DeviceName = deviceName;
        }
    }

    public async Task<bool> RefreshSessionAsync(CancellationToken cancellationToken = default)
    {
        var deviceToken = _settings.GetDeviceToken();
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            _settings.ClearAuthSession();
            return false;
        }

        // Cleared before the call, so an unreachable server or an answer without the session data
        // also leaves no stale session behind; a good answer sets every field again.
        _settings.ClearAuthSession();
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync("desktop/session", new
        {
            device_token = deviceToken,
        }, cancellationToken);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadErrorMessage(body));
        }

        using var document = JsonDocument.Parse(body);
        var data = document.RootElement.GetProperty("data");
        var user = data.GetProperty("user");
        // A missing token property throws, while a null token becomes an empty string that
        // ValidateAuthTokenAsync then rejects.
        _settings.AuthToken = data.GetProperty("token").GetString() ?? "";
        _settings.AuthName = ReadString(user, "name");
        _settings.AuthRole = ReadString(user, "role");
        _settings.AuthPosId = ReadString(user, "pos_id");
        _settings.AuthLanguage = ReadString(user, "language");
        // The device block is optional, and when it is absent the stored id and name keep their
        // earlier values.
        if (data.TryGetProperty("device", out var device))
        {
            _settings.DeviceId = ReadString(device, "id");
            _settings.DeviceName = ReadString(device, "name");
        }

        // If validation fails, the session fields just written are wiped and the original
        // exception is rethrown.
        try
        {
            await ValidateAuthTokenAsync(client, cancellationToken);
        }
        catch
        {
            _settings.ClearAuthSession();
            throw;
        }

        // Validation throws on a blank token, so reaching this line means the result is true.
        return !string.IsNullOrWhiteSpace(_settings.AuthToken);
    }

    /// <summary>
    /// The 30-second timeout and the tenant header apply to every request this client sends, and
    /// each caller disposes the client after its call.
    /// </summary>
    private HttpClient CreateClient()
    {
        return new HttpClient
        {
            BaseAddress = _settings.GetApiUri(),
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders =
            {
                { "X-Tenant", _settings.GetTenant() },
            },
        };
    }

    /// <summary>
    /// Any success status from the menu endpoint counts as a valid token, and the response body is
    /// ignored.
    /// </summary>
    private async Task ValidateAuthTokenAsync(HttpClient client, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.AuthToken))
        {
            throw new InvalidOperationException("Desktop session did not return an API token.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "userMenu");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.AuthToken);
        using var response = await client.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        throw new InvalidOperationException($"Desktop API token validation failed ({(int)response.StatusCode}): {ReadErrorMessage(body)}");
    }

    /// <summary>
    /// A JSON string message wins; text that is not JSON, or a message that is not a string, falls
    /// through to the raw body. For example, "Bad Gateway" is returned as is, and an empty body
    /// gives "Request failed."
    /// </summary>
    private static string ReadErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var messageElement))
            {
                return messageElement.GetString() ?? "Request failed.";
            }
        }
        catch
        {
        }

        return string.IsNullOrWhiteSpace(body) ? "Request failed." : body;
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        // Non-string values come back as raw JSON text, so a numeric id of 42 becomes "42".
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind != JsonValueKind.Null && value.ValueKind != JsonValueKind.Undefined
            ? value.ToString()
            : "";
    }
}
