/*
 * Tests the desktop program's forms. One test starts the built executable under mono with a
 * private XDG data folder and reads its log for the day. The others run SettingsForm or MainForm
 * on a UI thread from Ui.Run, find controls by type or text, and close any dialog that opens after
 * recording its title. They cover first-run setup, clearing the activation, and a MainForm start
 * that opens the kiosk page with the session script in place.
 */
using System.Diagnostics;
using System.IO;
using QPosDesktop;

namespace QPosDesktop.Tests;

public class FormTests
{
    /// <summary>
    /// Searches the whole control tree, each control before its children, and returns the first
    /// match. With no predicate, that is the first control of type T. Throws when nothing matches.
    /// </summary>
    private static T Find<T>(Control form, Func<T, bool>? match = null) where T : Control
    {
        return Ui.All(form).OfType<T>().First(control => match?.Invoke(control) ?? true);
    }

    /// <summary>
    /// Clicks the first button captioned Save.
    /// </summary>
    private static void Save(SettingsForm form) => Find<Button>(form, button => button.Text == "Save").PerformClick();

    [Fact]
    public void TheProgramStartsAndLogsThatTheUpdateCheckWasSkipped()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(DesktopSettings.AppDirectory, "QPosDesktop.exe")}\"") { UseShellExecute = false };
        // Points the app's per-user data, and with it the log folder, at an empty temp folder.
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using var program = Process.Start(start)!;
        // The log file is named for today's local date.
        var log = Path.Combine(dataHome, "QPos", "Desktop", "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        try
        {
            const string skipped = "Update check skipped because the app is not Velopack-installed.";
            // Stops waiting early if the program exits, so a crash fails the assertions below
            // instead of timing out.
            Ui.WaitFor(() => program.HasExited || (File.Exists(log) && File.ReadAllText(log).Contains(skipped)), 60);

            Assert.Contains(skipped, File.ReadAllText(log));
            Assert.Contains("QPos Desktop 0.1.18 starting.", File.ReadAllText(log));
            // With nothing configured, it waits in the required settings dialog.
            Assert.False(program.HasExited);
        }
        finally
        {
            // Kills the program even on success, since it stays open waiting for settings.
            program.Kill();
            program.WaitForExit();
        }
    }

    [Fact]
    public void FirstRunSetupNeedsACodeAndSavesTheTypedAddress()
    {
        Ui.Run(() =>
        {
            using var form = new SettingsForm(new DesktopSettings(), requireActivation: true);
            var dialogs = new List<string>();
            using var watch = Ui.WatchDialogs(form, dialog => dialogs.Add(dialog.Text));
            form.Show();
            // The first text box is the web app address, filled with a full URL including a path.
            Find<TextBox>(form).Text = "https://shop.pos-two.example/x";

            // With no activation code, Save must leave the form open and show one message box
            // titled with the settings caption.
            Save(form);
            Assert.Equal(DialogResult.None, form.DialogResult);
            Assert.Equal(new[] { "QPos Desktop Settings" }, dialogs);

            // After that Save, the combo box shows the host without its first label.
            Assert.Equal("pos-two.example", Find<ComboBox>(form).Text);
            // The activation code box is the first text box that is still empty.
            Find<TextBox>(form, box => box.Text == "").Text = "DEMO-1001";
            Save(form);

            Assert.Equal(DialogResult.OK, form.DialogResult);
            // The saved address keeps only the scheme and host.
            Assert.Equal("https://shop.pos-two.example", form.Settings.WebAppUrl);
            Assert.True(form.HasActivationInput);
            Assert.Equal("DEMO-1001", form.ActivationCode);
        });
    }

    [Fact]
    public void ClearingTheActivationInTheSettingsDropsTheDeviceAndTheSession()
    {
        var settings = new DesktopSettings { WebAppUrl = "https://demo.pos-one.example", DeviceId = "42", AuthToken = "session-1", AuthName = "Ana" };
        settings.SetDeviceToken("device-token-1");
        Ui.Run(() =>
        {
            // Clearing the activation changes form.Settings, but, as the last assertion shows, not
            // the settings object passed in.
            using var form = new SettingsForm(settings);
            form.Show();
            Find<CheckBox>(form, box => box.Text == "Clear device activation").Checked = true;
            Save(form);

            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.False(form.Settings.HasDeviceToken());
            Assert.False(form.Settings.HasAuthSession());
            Assert.Equal(("", ""), (form.Settings.DeviceId, form.Settings.AuthName));
            Assert.True(settings.HasDeviceToken());
        });
    }

    [Fact]
    public void AnActivatedTillOpensTheKioskPageWithTheSessionInjectedFirst()
    {
        using var api = new FakeApi();
        // pos_id arrives here as a JSON string, unlike the number used in the device service
        // tests.
        api.Answers["desktop/session"] = (200, "{\"data\": {\"token\": \"session-1\", \"user\": {\"name\": \"Ana\", \"role\": \"cashier\", \"pos_id\": \"7\", \"language\": \"en\"}}}");
        api.Answers["userMenu"] = (200, "{\"data\": []}");
        var settings = new DesktopSettings { WebAppUrl = "https://demo.pos-one.example/admin?x=1", ApiUrl = api.Url, UpdateFeedUrl = "", DeviceName = "Till" };
        settings.SetDeviceToken("device-token-1");
        // MainForm loads its own settings, so these are saved to the per-user file first, with an
        // empty UpdateFeedUrl.
        settings.Save();

        Ui.Run(() =>
        {
            using var form = new MainForm();
            var dialogs = new List<string>();
            using var watch = Ui.WatchDialogs(form, dialog => dialogs.Add(dialog.Text));
            var webView = Find<Microsoft.Web.WebView2.WinForms.WebView2>(form);
            form.Show();
            // Waits until the page has been navigated or any dialog has appeared, so an error path
            // also ends the wait.
            Ui.WaitFor(() => webView.Source is not null || dialogs.Count > 0);
            // The page text lists the scripts registered for new documents at the moment of
            // navigation, so the session script must already be registered by then.
            var page = Find<TextBox>(webView).Text;
            form.Close();

            Assert.Empty(dialogs);
            Assert.Equal("https://demo.pos-one.example/#/pos", webView.Source!.AbsoluteUri);
            // The session script must define window.__QPOS_DESKTOP_SESSION__, pass posId and
            // deviceName, and set posId in sessionStorage to the value shown.
            Assert.Contains("window.__QPOS_DESKTOP_SESSION__ = {\"user\":\"session-1\",\"name\":\"Ana\"", page);
            Assert.Contains("posId: \"7\", deviceName: \"Till\"", page);
            Assert.Contains("sessionStorage.setItem(\"posId\", \"__q_strn|7\");", page);
        });
    }
}
