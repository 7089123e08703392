/*
 * Shows a modal dialog that edits a new DesktopSettings object built from the one passed in, so
 * the caller's object is never changed here. The constructor copies the given values and builds a
 * grid of labelled rows, then fills each control from that copy. The web app address is shown as a
 * free-text subdomain plus a choice from a fixed list of root domains. On Save, SaveSettings
 * rebuilds and checks that address, writes the control values into Settings and closes with OK
 * only when every check passes. The activation code and the clear-activation choice are exposed as
 * properties for the caller instead of being stored.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace QPosDesktop;

public sealed class SettingsForm : Form
{
    private const string DisplayVersion = "0.1.15";
    /// <summary>
    /// The first entry is the fallback whenever parsing or selection finds no recognised root
    /// domain.
    /// </summary>
    private static readonly string[] SupportedRootDomains =
    [
        "pos-one.example",
        "pos-two.example"
    ];

    private readonly TextBox _webAppDomainBox;
    private readonly ComboBox _webAppRootDomainBox;
    private readonly ComboBox _printModeBox;
    private readonly ComboBox _printerBox;
    private readonly TextBox _activationCodeBox;
    private readonly TextBox _deviceNameBox;
    private readonly CheckBox _clearActivationBox;
    /// <summary>
    /// When true, Save is refused unless the device keeps an existing token or a new activation
    /// code was typed.
    /// </summary>
    private readonly bool _requireActivation;

    public DesktopSettings Settings { get; private set; }
    public string ActivationCode => _activationCodeBox.Text.Trim();
    public string DeviceName => _deviceNameBox.Text.Trim();
    /// <summary>
    /// True for any non-blank trimmed text; the dialog never checks the code's format.
    /// </summary>
    public bool HasActivationInput => !string.IsNullOrWhiteSpace(ActivationCode);
    public bool ClearDeviceActivation => _clearActivationBox.Checked;

    public SettingsForm(DesktopSettings settings, bool requireActivation = false)
    {
        _requireActivation = requireActivation;
        // PrintPort and TextEncoding are reset to their fixed defaults rather than copied, and a
        // blank update feed falls back to the built-in feed address.
        Settings = new DesktopSettings
        {
            WebAppUrl = settings.WebAppUrl,
            PrintPort = DesktopSettings.FixedPrintPort,
            PrintMode = settings.PrintMode,
            DefaultPrinterName = settings.DefaultPrinterName,
            TextEncoding = DesktopSettings.DefaultTextEncoding,
            DeviceTokenProtected = settings.DeviceTokenProtected,
            DeviceName = settings.DeviceName,
            DeviceId = settings.DeviceId,
            UpdateFeedUrl = string.IsNullOrWhiteSpace(settings.UpdateFeedUrl)
                ? "https://central-api.pos-one.example/storage/desktop-updates"
                : settings.UpdateFeedUrl,
            ApiUrl = settings.ApiUrl,
            AuthToken = settings.AuthToken,
            AuthName = settings.AuthName,
            AuthRole = settings.AuthRole,
            AuthPosId = settings.AuthPosId,
            AuthLanguage = settings.AuthLanguage
        };

        Text = $"QPos Desktop Settings {DisplayVersion}";
        Width = 1040;
        Height = 610;
        MinimumSize = new Size(1000, 580);
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        BackColor = Color.White;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            Padding = new Padding(26, 24, 26, 20),
            BackColor = Color.White
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Seven fixed-height field rows, then a percentage row that absorbs leftover height, then
        // the button row at index 8.
        for (var row = 0; row < 7; row++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        // Splits the stored URL so the subdomain fills the text box and the root selects the
        // combo; for example, a host of shop followed by the second root gives Domain "shop" with
        // that root selected.
        var webAppAddress = ParseWebAppAddress(Settings.WebAppUrl, SupportedRootDomains[0]);
        _webAppDomainBox = new TextBox { Dock = DockStyle.Fill, Text = webAppAddress.Domain };
        _webAppRootDomainBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var rootDomain in SupportedRootDomains)
        {
            _webAppRootDomainBox.Items.Add(new RootDomainOption(rootDomain));
        }
        SelectRootDomain(webAppAddress.RootDomain);
        var webAppAddressPanel = BuildWebAppUrlControl();

        _printModeBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _printModeBox.Items.Add(new PrintModeOption("Use printer name from app", PrintRoutingMode.RequestPrinterName));
        _printModeBox.Items.Add(new PrintModeOption("Always use selected printer", PrintRoutingMode.FixedPrinter));
        // Any stored mode other than FixedPrinter maps to index 0, which matches the order the
        // items were added in.
        _printModeBox.SelectedIndex = Settings.PrintMode == PrintRoutingMode.FixedPrinter ? 1 : 0;
        // The handler is attached after the initial selection, so it does not run during
        // construction.
        _printModeBox.SelectedIndexChanged += (_, _) => UpdatePrinterBoxState();

        _printerBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            _printerBox.Items.Add(printer);
        }
        // Preselects the saved printer if it is still installed; otherwise it uses the Windows
        // default printer, or the first listed printer if the default is absent. With no printers
        // installed, nothing is selected.
        if (!string.IsNullOrWhiteSpace(Settings.DefaultPrinterName) &&
            _printerBox.Items.Contains(Settings.DefaultPrinterName))
        {
            _printerBox.SelectedItem = Settings.DefaultPrinterName;
        }
        else if (_printerBox.Items.Count > 0)
        {
            var defaultPrinter = new PrinterSettings().PrinterName;
            _printerBox.SelectedItem = _printerBox.Items.Contains(defaultPrinter) ? defaultPrinter : _printerBox.Items[0];
        }

        _activationCodeBox = new TextBox { Dock = DockStyle.Fill };
        // A blank saved name is replaced with the machine name.
        _deviceNameBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = string.IsNullOrWhiteSpace(Settings.DeviceName) ? Environment.MachineName : Settings.DeviceName
        };
        // Computed once, so this text does not change when the clear box is ticked.
        var activationStatus = Settings.HasDeviceToken()
            ? $"Activated device: {Settings.DeviceName} / POS {Settings.AuthPosId}"
            : "Activated device: none";
        var activationStatusLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(48, 55, 65),
            Text = activationStatus
        };
        _clearActivationBox = new CheckBox
        {
            AutoSize = true,
            Margin = new Padding(0, 11, 0, 0),
            Text = "Clear device activation"
        };

        AddRow(layout, 0, "Web app URL", webAppAddressPanel);
        AddRow(layout, 1, "Print mode", _printModeBox);
        AddRow(layout, 2, "Windows printer", _printerBox);
        AddRow(layout, 3, "Activation code", _activationCodeBox);
        AddRow(layout, 4, "Device name", _deviceNameBox);
        AddRow(layout, 5, "Authorization", activationStatusLabel);
        AddRow(layout, 6, "", _clearActivationBox);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 10, 0, 0),
            BackColor = Color.White
        };
        // Because Cancel carries a DialogResult, it closes the form without calling SaveSettings.
        // Save has no DialogResult, so the form stays open whenever SaveSettings returns false.
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 108, Height = 38, Margin = new Padding(10, 0, 0, 0) };
        var saveButton = new Button { Text = "Save", Width = 108, Height = 38, Margin = new Padding(10, 0, 0, 0) };
        saveButton.Click += (_, _) =>
        {
            if (SaveSettings())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };

        // With right-to-left flow, the first control added (Save) appears rightmost, and Cancel
        // sits to its left.
        buttons.Controls.Add(saveButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons, 0, 8);
        layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        // Enter presses Save and Escape presses Cancel.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
        // Sets the printer box's enabled state for the first time, because the mode was selected
        // before the handler existed.
        UpdatePrinterBoxState();
    }

    private Control BuildWebAppUrlControl()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));

        layout.Controls.Add(new Label
        {
            Text = "https://",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(30, 64, 100)
        }, 0, 0);
        layout.Controls.Add(_webAppDomainBox, 1, 0);
        layout.Controls.Add(new Label
        {
            Text = ".",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 2, 0);
        layout.Controls.Add(_webAppRootDomainBox, 3, 0);

        return layout;
    }

    /// <summary>
    /// Puts the label in column 0 and the control in column 1, replacing the control's margin with
    /// a 12-pixel bottom gap.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, int row, string labelText, Control control)
    {
        var label = new Label
        {
            Text = labelText,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(24, 32, 42),
            Margin = new Padding(0, 0, 20, 12)
        };
        control.Margin = new Padding(0, 0, 0, 12);
        layout.Controls.Add(label, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    private void UpdatePrinterBoxState()
    {
        _printerBox.Enabled = SelectedPrintMode() == PrintRoutingMode.FixedPrinter;
    }

    /// <summary>
    /// Returns RequestPrinterName when nothing is selected.
    /// </summary>
    private PrintRoutingMode SelectedPrintMode()
    {
        return _printModeBox.SelectedItem is PrintModeOption option
            ? option.Mode
            : PrintRoutingMode.RequestPrinterName;
    }

    /// <summary>
    /// The URL is checked first, so an invalid address returns before any field of Settings
    /// changes.
    /// </summary>
    private bool SaveSettings()
    {
        if (!TryBuildWebAppUrl(out var webAppUrl))
        {
            return false;
        }

        Settings.WebAppUrl = webAppUrl;
        Settings.PrintPort = DesktopSettings.FixedPrintPort;
        Settings.PrintMode = SelectedPrintMode();
        // Stores the selected printer even in RequestPrinterName mode, because a disabled box
        // keeps its selection. It stores an empty string when no printer exists.
        Settings.DefaultPrinterName = _printerBox.SelectedItem?.ToString() ?? "";
        Settings.TextEncoding = DesktopSettings.DefaultTextEncoding;
        Settings.DeviceName = _deviceNameBox.Text.Trim();
        // Overwrites any custom feed kept by the constructor on every successful save.
        Settings.UpdateFeedUrl = "https://central-api.pos-one.example/storage/desktop-updates";

        // A new code is not stored here. Callers read it from ActivationCode after the dialog
        // closes with OK. Ticking the box with kiosk mode required means the user must also enter
        // a new code.
        if (_requireActivation && (ClearDeviceActivation || !Settings.HasDeviceToken()) && string.IsNullOrWhiteSpace(ActivationCode))
        {
            MessageBox.Show("Activation code is required before kiosk mode can start.", "QPos Desktop Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _activationCodeBox.Focus();
            return false;
        }

        // Clearing runs only after the check passes, so a refused save leaves the activation in
        // place for the next try.
        if (ClearDeviceActivation)
        {
            Settings.ClearDeviceActivation();
        }

        return true;
    }

    /// <summary>
    /// Reparses the typed text with the selected root as the default, so a full URL pasted into the
    /// subdomain box still works: its host is split, and the combo switches to the root found in
    /// it.
    /// </summary>
    private bool TryBuildWebAppUrl(out string webAppUrl)
    {
        webAppUrl = "";
        // Typing only a root domain yields an empty Domain, which then fails the required check
        // below.
        var typedAddress = ParseWebAppAddress(_webAppDomainBox.Text.Trim(), SelectedRootDomain());
        var subdomain = typedAddress.Domain.Trim().Trim('.');

        if (string.IsNullOrWhiteSpace(subdomain))
        {
            MessageBox.Show("Web app domain is required.", "QPos Desktop Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _webAppDomainBox.Focus();
            return false;
        }

        // Dots are allowed, so "shop.eu" gives a multi-label host. Slashes, colons and whitespace
        // are rejected before the host check.
        if (subdomain.Contains('/') || subdomain.Contains(':') || subdomain.Any(char.IsWhiteSpace))
        {
            MessageBox.Show("Web app domain is not valid.", "QPos Desktop Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _webAppDomainBox.Focus();
            return false;
        }

        var host = $"{subdomain}.{typedAddress.RootDomain}";
        // Rejects any combined host that Uri does not recognise as a DNS name or IP address.
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            MessageBox.Show("Web app domain is not valid.", "QPos Desktop Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _webAppDomainBox.Focus();
            return false;
        }

        // Writes the normalised values back so the form shows exactly what was saved.
        _webAppDomainBox.Text = subdomain;
        SelectRootDomain(typedAddress.RootDomain);
        // The scheme is always https, whatever scheme was typed.
        webAppUrl = $"https://{host}";
        return true;
    }

    private string SelectedRootDomain()
    {
        return _webAppRootDomainBox.SelectedItem is RootDomainOption option
            ? option.RootDomain
            : SupportedRootDomains[0];
    }

    /// <summary>
    /// Matches case-insensitively and selects the first item when nothing matches; the combo's
    /// items must already be added.
    /// </summary>
    private void SelectRootDomain(string rootDomain)
    {
        for (var index = 0; index < _webAppRootDomainBox.Items.Count; index++)
        {
            if (_webAppRootDomainBox.Items[index] is RootDomainOption option &&
                string.Equals(option.RootDomain, rootDomain, StringComparison.OrdinalIgnoreCase))
            {
                _webAppRootDomainBox.SelectedIndex = index;
                return;
            }
        }

        _webAppRootDomainBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the subdomain and root of a URL or host. For example, "shop.&lt;root&gt;/menu"
    /// becomes Domain "shop" with that root. Text ending in no supported root, such as
    /// "shop.other", keeps the whole text as Domain and uses the default root.
    /// </summary>
    private static WebAppAddress ParseWebAppAddress(string value, string defaultRootDomain)
    {
        // A default that is not in the supported list is replaced by the first entry.
        var safeRootDomain = SupportedRootDomains.Contains(defaultRootDomain, StringComparer.OrdinalIgnoreCase)
            ? defaultRootDomain
            : SupportedRootDomains[0];
        var trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return new WebAppAddress("", safeRootDomain);
        }

        if (Uri.TryCreate(trimmed.Contains("://", StringComparison.Ordinal)
            ? trimmed
            : $"https://{trimmed.TrimStart('.')}", UriKind.Absolute, out var uri))
        {
            trimmed = uri.Host;
        }

        trimmed = trimmed.Trim().Trim('.');
        // Roots are tried in list order; an exact match means no subdomain was given.
        foreach (var rootDomain in SupportedRootDomains)
        {
            if (string.Equals(trimmed, rootDomain, StringComparison.OrdinalIgnoreCase))
            {
                return new WebAppAddress("", rootDomain);
            }

            var suffix = $".{rootDomain}";
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Cuts the suffix and any trailing dots; for example, "a.b.<root>" gives Domain
                // "a.b".
                return new WebAppAddress(trimmed[..^suffix.Length].Trim('.'), rootDomain);
            }
        }

        return new WebAppAddress(trimmed, safeRootDomain);
    }

    /// <summary>
    /// Domain may be empty; RootDomain is always one of the supported roots.
    /// </summary>
    private sealed record WebAppAddress(string Domain, string RootDomain);
    private sealed record RootDomainOption(string RootDomain)
    {
        /// <summary>
        /// The combo box displays the value returned by ToString.
        /// </summary>
        public override string ToString() => RootDomain;
    }
    private sealed record PrintModeOption(string Label, PrintRoutingMode Mode)
    {
        /// <summary>
        /// Only the label is shown; SelectedPrintMode reads Mode.
        /// </summary>
        public override string ToString() => Label;
    }
}
