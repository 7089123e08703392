/*
 * Selects whether printing uses a requested printer name or one fixed printer.
 */
namespace QPosDesktop;

public enum PrintRoutingMode
{
    RequestPrinterName,
    FixedPrinter
}
