/*
 * Shows the POS web app maximized in a WebView2 window and keeps a local print server running
 * beside it. On load it starts the print server with a retry timer, starts a background update
 * check and sets up WebView2. It then navigates if a web URL and a device token are set, or opens
 * the settings dialog first. Before each navigation the device session is refreshed. A script is
 * registered that writes the auth values into the page on every new document, or clears them when
 * there is no session. Saving settings through the dialog (also reachable with Ctrl+Shift+S)
 * recreates the print server and the update check.
 */
using Microsoft.Web.WebView2.Core;

namespace QPosDesktop;

public sealed class MainForm : Form
{
    private const string DisplayVersion = "0.1.18";
    private const int PrintServerRetryIntervalMs = 5000;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView;
    private readonly System.Windows.Forms.Timer _printServerWatchdog;
    /// <summary>
    /// Reassigned when the settings dialog returns OK. The print server and update service get the
    /// instance current when they are created, and OpenSettingsAsync recreates both after a save.
    /// </summary>
    private DesktopSettings _settings;
    private PrintServer? _printServer;
    /// <summary>
    /// Makes a start failure log once per outage and a recovery log once, rather than every 5
    /// seconds from the watchdog.
    /// </summary>
    private bool _printServerFailureActive;
    private CancellationTokenSource? _updateCancellationTokenSource;
    /// <summary>
    /// Id of the registered document-created script, removed before a new one is added so only one
    /// session script runs per page load.
    /// </summary>
    private string? _sessionScriptId;

    public MainForm()
    {
        _settings = DesktopSettings.Load();
        Text = $"QPos Desktop {DisplayVersion}";
        Width = 1280;
        Height = 800;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        _webView = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill
        };
        _printServerWatchdog = new System.Windows.Forms.Timer
        {
            Interval = PrintServerRetryIntervalMs
        };
        // A Windows Forms timer raises Tick on the UI thread, so watchdog restarts never overlap
        // with StartPrintServer calls from the form.
        _printServerWatchdog.Tick += PrintServerWatchdog_Tick;
        Controls.Add(_webView);
        Load += MainForm_Load;
        FormClosing += MainForm_FormClosing;
    }

    private async void MainForm_Load(object? sender, EventArgs e)
    {
        Log($"QPos Desktop {DisplayVersion} starting. Process ID: {System.Diagnostics.Process.GetCurrentProcess().Id}.");
        StartPrintServer(showError: true);
        _printServerWatchdog.Start();
        StartUpdateCheck();
        // WebView2 is set up before any navigation, so a session script can be registered first.
        await InitializeWebViewAsync();

        // If the required dialog is cancelled, the form closes and the next check fails, so
        // nothing is navigated.
        if (!IsReadyForKiosk())
            await OpenSettingsAsync(required: true);

        if (IsReadyForKiosk())
            await NavigateAsync();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // The watchdog stops first so it cannot restart the print server while it is being shut
        // down.
        _printServerWatchdog.Stop();
        _printServerWatchdog.Dispose();
        _updateCancellationTokenSource?.Cancel();
        _updateCancellationTokenSource?.Dispose();
        _updateCancellationTokenSource = null;
        _printServer?.Stop();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // The browser profile, including the page's storage, lives beside settings.json under
            // local application data.
            var userDataFolder = Path.Combine(DesktopSettings.ConfigDirectory, "WebView2");
            Directory.CreateDirectory(userDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _webView.EnsureCoreWebView2Async(environment);
            // Handlers are attached only on success. After a failure CoreWebView2 stays null and
            // ConfigureWebSessionAsync returns without registering a script.
            _webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
            _webView.CoreWebView2.ProcessFailed += WebView_ProcessFailed;
        }
        catch (Exception ex)
        {
            Log("WebView initialization failed: " + ex.Message);
            MessageBox.Show("WebView2 could not be initialized. Install Microsoft Edge WebView2 Runtime and try again.\n\n" + ex.Message,
                "QPos Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task NavigateAsync()
    {
        try
        {
            // A failed refresh reopens the required dialog. That dialog navigates again when it
            // finishes, so a rejected device token keeps cycling through the dialog until a
            // refresh succeeds or the user cancels and the app closes.
            if (!await RefreshDesktopSessionAsync())
            {
                await OpenSettingsAsync(required: true);
                return;
            }

            await ConfigureWebSessionAsync();
            // Source is set only after the session script is registered, so the first document
            // already gets the session values.
            _webView.Source = _settings.GetKioskWebAppUri();
        }
        catch (Exception ex)
        {
            Log("Navigation failed: " + ex.Message);
            MessageBox.Show(ex.Message, "QPos Desktop", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task OpenSettingsAsync(bool required = false)
    {
        var saved = false;
        // The dialog is shown again after a failed activation. Because _settings was already
        // replaced, the new form starts from the values just entered.
        while (!saved)
        {
            using var form = new SettingsForm(_settings, required);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                if (required)
                {
                    MessageBox.Show("Web app URL and device activation must be configured before kiosk mode can start.", "QPos Desktop", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                // Cancelling an optional dialog changes nothing: no save, no print server restart
                // and no new update check.
                return;
            }

            _settings = form.Settings;
            try
            {
                if (form.HasActivationInput)
                {
                    var deviceService = new DesktopDeviceService(_settings);
                    // Activation and the session refresh must both succeed before Save runs.
                    // Otherwise the exception keeps saved false and the dialog returns.
                    await deviceService.ActivateAsync(form.ActivationCode, form.DeviceName);
                    await deviceService.RefreshSessionAsync();
                }

                _settings.Save();
                saved = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Authorization failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Runs only after a successful save, so the print server and update check are rebuilt with
        // the new settings.
        RestartPrintServer();
        StartUpdateCheck();
        if (IsReadyForKiosk())
            await NavigateAsync();
    }

    /// <summary>
    /// Ctrl+Shift+S opens the settings while the kiosk runs; handled here so it also works while
    /// the web view has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.Shift | Keys.S))
        {
            // Started without awaiting, and returning true marks the keystroke as handled.
            _ = OpenSettingsAsync();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private bool IsReadyForKiosk()
    {
        // An auth session is not required here because NavigateAsync refreshes it from the device
        // token.
        return _settings.HasWebAppUrl() && _settings.HasDeviceToken();
    }

    private void StartPrintServer(bool showError = false)
    {
        // Does nothing while a server is running. A stopped instance is disposed and replaced.
        if (_printServer?.IsRunning ?? false)
            return;

        _printServer?.Dispose();
        _printServer = null;
        var server = new PrintServer(_settings, Log);
        try
        {
            server.Start();
            // _printServer is set only after Start succeeds, so after a failure it stays null and
            // the watchdog retries.
            _printServer = server;
            if (_printServerFailureActive)
                Log("Print server recovered after a previous start failure.");
            _printServerFailureActive = false;
        }
        catch (Exception ex)
        {
            server.Dispose();
            if (!_printServerFailureActive)
                Log("Print server failed to start: " + ex.Message);
            _printServerFailureActive = true;
            if (showError)
                MessageBox.Show(ex.Message + "\n\nQPos Desktop will keep retrying automatically.", "Print server error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RestartPrintServer()
    {
        // The server is stopped even if it is running, because StartPrintServer would otherwise
        // keep the old instance built from the previous settings.
        _printServer?.Stop();
        _printServer = null;
        StartPrintServer(showError: true);
    }

    private void PrintServerWatchdog_Tick(object? sender, EventArgs e)
    {
        // The != true test covers both a null server and one that has stopped.
        if (_printServer?.IsRunning != true)
            StartPrintServer(showError: false);
    }

    private void StartUpdateCheck()
    {
        // A running check is cancelled so only the latest feed setting can download. The new
        // source is kept for the next call and for form closing.
        _updateCancellationTokenSource?.Cancel();
        _updateCancellationTokenSource?.Dispose();
        var cancellationTokenSource = new CancellationTokenSource();
        _updateCancellationTokenSource = cancellationTokenSource;
        var cancellationToken = cancellationTokenSource.Token;

        // Runs off the UI thread. Log marshals its messages back with BeginInvoke.
        _ = Task.Run(async () =>
        {
            var service = new DesktopUpdateService(_settings, Log);
            await service.CheckAndPrepareUpdateAsync(cancellationToken);
        });
    }

    private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
            Log("Navigation failed: " + e.WebErrorStatus);
    }

    private void WebView_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log("WebView process failed: " + e.ProcessFailedKind);
    }

    private async Task ConfigureWebSessionAsync()
    {
        if (_webView.CoreWebView2 is null)
            return;

        var script = _settings.HasAuthSession() ? BuildSessionScript() : BuildClearSessionScript();

        // The old script is removed before the new one is added, so stale auth values are not
        // written alongside the new ones.
        if (!string.IsNullOrWhiteSpace(_sessionScriptId))
            _webView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(_sessionScriptId);

        _sessionScriptId = await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
    }

    private async Task<bool> RefreshDesktopSessionAsync()
    {
        if (!_settings.HasDeviceToken())
            return false;

        try
        {
            var refreshed = await new DesktopDeviceService(_settings).RefreshSessionAsync();
            _settings.Save();
            return refreshed;
        }
        catch (Exception ex)
        {
            Log("Desktop session refresh failed: " + ex.Message);
            MessageBox.Show("Desktop authorization failed.\n\n" + ex.Message, "QPos Desktop", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private string BuildSessionScript()
    {
        // The session is written twice: as a window object and as sessionStorage entries. The
        // console line reports only whether a token exists and its length, never the token itself.
        var sessionPayload = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["user"] = _settings.AuthToken,
            ["name"] = _settings.AuthName,
            ["role"] = _settings.AuthRole,
            ["posId"] = _settings.AuthPosId,
            ["language"] = _settings.AuthLanguage,
            ["desktopMode"] = "1",
            ["desktopDeviceId"] = _settings.DeviceId,
            ["kioskMode"] = "1"
        });

        return $"window.__QPOS_DESKTOP_SESSION__ = {sessionPayload};" +
               "console.info('[QPosDesktop] injected session', { hasToken: " +
               (_settings.AuthToken.Length > 0 ? "true" : "false") +
               ", tokenLength: " + _settings.AuthToken.Length +
               ", posId: " + JsString(_settings.AuthPosId) +
               ", deviceName: " + JsString(_settings.DeviceName) + " });" +
               BuildQuasarSessionSet("user", _settings.AuthToken) +
               BuildQuasarSessionSet("name", _settings.AuthName) +
               BuildQuasarSessionSet("role", _settings.AuthRole) +
               BuildQuasarSessionSet("posId", _settings.AuthPosId) +
               BuildQuasarSessionSet("language", _settings.AuthLanguage) +
               BuildQuasarSessionSet("desktopMode", "1") +
               BuildQuasarSessionSet("desktopDeviceId", _settings.DeviceId) +
               BuildQuasarSessionSet("kioskMode", "1");
    }

    private static string BuildClearSessionScript()
    {
        return "delete window.__QPOS_DESKTOP_SESSION__;" +
               "sessionStorage.removeItem('user');" +
               "sessionStorage.removeItem('name');" +
               "sessionStorage.removeItem('role');" +
               "sessionStorage.removeItem('posId');" +
               "sessionStorage.removeItem('language');" +
               "sessionStorage.removeItem('desktopMode');" +
               "sessionStorage.removeItem('desktopDeviceId');" +
               "sessionStorage.removeItem('kioskMode');";
    }

    private static string JsString(string? value)
    {
        // Serializing to JSON yields a quoted, escaped JavaScript string literal, and null becomes
        // the empty literal.
        return System.Text.Json.JsonSerializer.Serialize(value ?? "");
    }

    private static string BuildQuasarSessionSet(string key, string value)
    {
        // For key role and value admin this yields sessionStorage.setItem("role",
        // "__q_strn|admin");.
        var encodedValue = "__q_strn|" + value;
        return $"sessionStorage.setItem({JsString(key)}, {JsString(encodedValue)});";
    }

    private void Log(string message)
    {
        if (InvokeRequired)
        {
            // Calls from other threads, such as the update service, are re-queued onto the UI
            // thread and written later.
            BeginInvoke(new Action(() => Log(message)));
            return;
        }

        // Each line starts with local time and goes to a file named by the local date, one file
        // per day.
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        try
        {
            var directory = Path.Combine(DesktopSettings.ConfigDirectory, "logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine);
        }
        catch
        {
            // Logging should never crash the POS shell.
        }
    }
}
