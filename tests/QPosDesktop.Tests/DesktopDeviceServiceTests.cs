/*
 * Drives DesktopDeviceService against a local FakeApi whose answers are set per path, then checks
 * what ends up in DesktopSettings and what the service sent. The first test runs activation and
 * then a session refresh, and reads the captured requests in order: activate, session, userMenu.
 * The other tests check four things. A refused answer surfaces the server's message as the
 * exception. A refused activation leaves the stored device alone. A refused or incomplete session
 * clears the stored session. A protected device token no longer reads back once one of its bytes
 * is changed.
 */
using QPosDesktop;

namespace QPosDesktop.Tests;

public class DesktopDeviceServiceTests
{
    /// <summary>
    /// Canned activation answer: the service is expected to take data.device_token plus the device
    /// id and name, with the numeric id stored as the string "42".
    /// </summary>
    private const string Activated = "{\"data\": {\"device_token\": \"device-token-1\", \"device\": {\"id\": 42, \"name\": \"Front till\"}}}";
    /// <summary>
    /// Canned session answer: data.token becomes AuthToken and the user fields fill AuthName,
    /// AuthRole, AuthPosId and AuthLanguage, with the numeric pos_id stored as "7".
    /// </summary>
    private const string Session = "{\"data\": {\"token\": \"session-1\", \"user\": {\"name\": \"Ana\", \"role\": \"cashier\", \"pos_id\": 7, \"language\": \"en\"}}}";

    /// <summary>
    /// The tenant header the service sends comes from WebAppUrl's host, here "demo". ApiUrl points
    /// the service at the fake server.
    /// </summary>
    private static DesktopSettings SettingsFor(FakeApi api) => new() { WebAppUrl = "https://demo.pos-one.example", ApiUrl = api.Url };

    [Fact]
    public async Task ActivationThenSessionKeepsAProtectedDeviceTokenAndTheSession()
    {
        using var api = new FakeApi();
        api.Answers["desktop/activate"] = (200, Activated);
        api.Answers["desktop/session"] = (200, Session);
        api.Answers["userMenu"] = (200, "{\"data\": []}");
        var settings = SettingsFor(api);
        var service = new DesktopDeviceService(settings);

        await service.ActivateAsync("DEMO-1001", "Till");
        Assert.True(await service.RefreshSessionAsync());

        // The stored value is the protected form, so it must differ from the raw token while
        // GetDeviceToken still returns the token.
        Assert.NotEqual("device-token-1", settings.DeviceTokenProtected);
        Assert.Equal("device-token-1", settings.GetDeviceToken());
        Assert.Equal(("42", "Front till"), (settings.DeviceId, settings.DeviceName));
        Assert.Equal(("session-1", "Ana", "cashier", "7", "en"),
            (settings.AuthToken, settings.AuthName, settings.AuthRole, settings.AuthPosId, settings.AuthLanguage));
        // Every request, activation included, must carry the tenant header.
        Assert.All(api.Requests, request => Assert.Equal("demo", request.Tenant));
        Assert.Contains("\"activation_code\":\"DEMO-1001\"", api.Requests[0].Body);
        Assert.Contains("\"device_token\":\"device-token-1\"", api.Requests[1].Body);
        // The third request is userMenu, which must carry the new session token as a bearer token.
        Assert.Equal("Bearer session-1", api.Requests[2].Authorization);
    }

    [Fact]
    public async Task ARefusedCodeThrowsTheServersMessageAndKeepsTheStoredDevice()
    {
        using var api = new FakeApi();
        api.Answers["desktop/activate"] = (422, "{\"message\": \"Code already used.\"}");
        var settings = SettingsFor(api);
        settings.SetDeviceToken("old-token");
        settings.DeviceId = "1";

        // The message from a 422 body must come out as an InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new DesktopDeviceService(settings).ActivateAsync("USED", "Till"));

        Assert.Equal("Code already used.", error.Message);
        // Neither the token nor the device id is overwritten when activation fails.
        Assert.Equal(("old-token", "1"), (settings.GetDeviceToken(), settings.DeviceId));
    }

    /// <summary>
    /// In the first case, the session endpoint itself refuses and its message is thrown. In the
    /// second, the session is issued but userMenu answers 401, and the message names the status and
    /// the server's text.
    /// </summary>
    [Theory]
    [InlineData(401, "{\"message\": \"Device revoked.\"}", 200, "Device revoked.")]
    [InlineData(200, Session, 401, "Desktop API token validation failed (401): Unauthenticated.")]
    public async Task ASessionOrUserMenuRefusalClearsTheSession(int sessionStatus, string sessionBody, int menuStatus, string message)
    {
        using var api = new FakeApi();
        api.Answers["desktop/session"] = (sessionStatus, sessionBody);
        api.Answers["userMenu"] = (menuStatus, "{\"message\": \"Unauthenticated.\"}");
        var settings = SettingsFor(api);
        settings.SetDeviceToken("device-token-1");
        settings.AuthToken = "stale";
        settings.AuthName = "Ana";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new DesktopDeviceService(settings).RefreshSessionAsync());

        Assert.Equal(message, error.Message);
        // In both cases the stale session set up above must be gone, including the user name.
        Assert.False(settings.HasAuthSession());
        Assert.Equal("", settings.AuthName);
    }

    [Fact]
    public async Task ASessionAnswerWithoutAUserClearsTheSession()
    {
        using var api = new FakeApi();
        api.Answers["desktop/session"] = (200, "{\"data\": {\"token\": \"session-2\"}}");
        var settings = SettingsFor(api);
        settings.SetDeviceToken("device-token-1");
        settings.AuthToken = "stale";

        // A session answer without a user fails with KeyNotFoundException, and the stale session
        // is still cleared.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => new DesktopDeviceService(settings).RefreshSessionAsync());

        Assert.False(settings.HasAuthSession());
    }

    [Fact]
    public async Task AnErrorBodyThatIsNotJsonIsTheMessage()
    {
        using var api = new FakeApi();
        api.Answers["desktop/activate"] = (502, "<h1>Bad gateway</h1>");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new DesktopDeviceService(SettingsFor(api)).ActivateAsync("DEMO-1001", "Till"));

        // A body that cannot be parsed as JSON is passed through whole as the message.
        Assert.Equal("<h1>Bad gateway</h1>", error.Message);
    }

    [Fact]
    public void ATamperedDeviceTokenReadsAsNone()
    {
        var protectedToken = SecretStore.Protect("device-token-1");
        var bytes = Convert.FromBase64String(protectedToken);
        // Flips one byte in the middle of the protected blob. Unprotect must then return an empty
        // string rather than throw or return altered text.
        bytes[bytes.Length / 2] ^= 0x55;

        Assert.Equal("device-token-1", SecretStore.Unprotect(protectedToken));
        Assert.Equal("", SecretStore.Unprotect(Convert.ToBase64String(bytes)));
    }
}
