using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QPosDesktop;

/// <summary>
/// SettingsForm maps the first value to combo index 0 and the second to index 1.
/// </summary>
public enum PrintRoutingMode
{
    RequestPrinterName,
    FixedPrinter
}
