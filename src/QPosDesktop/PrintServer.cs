/*
 * Runs a small HTTP endpoint on localhost that takes JSON print jobs from the kiosk page and sends
 * their text raw to a Windows printer. Start binds an HttpListener to the configured port and
 * hands it to a background loop, which awaits one request at a time and passes it to Handle.
 * Handle answers CORS preflights itself and routes POST /print to Print. Print parses and checks
 * the job, applies the fixed-printer setting, encodes the text with the configured code page and
 * calls SendRaw, which drives the winspool open, start, write, end and close sequence. Each
 * failure becomes a JSON error body with a 400, 404 or 500 status and usually a log line.
 */
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace QPosDesktop;

/// <summary>
/// The local server the kiosk page prints through: POST /print with {"printer": "...", "text": "..."}
/// sends the text, encoded with the settings' code page, raw to a printer through the Windows spooler.
/// </summary>
public sealed class PrintServer : IDisposable
{
    /// <summary>
    /// PrintMode, DefaultPrinterName and TextEncoding are read when each job arrives, while
    /// PrintPort is read only in Start.
    /// </summary>
    private readonly DesktopSettings _settings;
    /// <summary>
    /// Called from Start and also from the background listen loop, so it runs on thread-pool
    /// threads as well.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Null until Start binds successfully, and null again after Stop.
    /// </summary>
    private HttpListener? _listener;

    public PrintServer(DesktopSettings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// False when no listener is held, and also once the held listener has been closed.
    /// </summary>
    public bool IsRunning => _listener?.IsListening ?? false;

    /// <summary>
    /// Throws when the port can't be bound; the caller retries later.
    /// </summary>
    public void Start()
    {
        var prefix = $"http://localhost:{_settings.PrintPort}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch
        {
            // A bind failure releases the new listener and leaves _listener untouched, so a server
            // that never started still reports IsRunning as false.
            listener.Close();
            throw;
        }

        // The field is assigned only after a successful bind. The loop is given the local
        // listener, so a later change to the field does not change which listener the loop drains.
        _listener = listener;
        _log($"Print server listening on {prefix}.");
        // The loop's task is discarded. The loop ends when GetContextAsync throws after Stop
        // closes the listener.
        _ = Task.Run(() => ListenAsync(listener));
    }

    public void Stop()
    {
        // Closing the listener makes the pending GetContextAsync in ListenAsync throw, which ends
        // that loop.
        _listener?.Close();
        _listener = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task ListenAsync(HttpListener listener)
    {
        // This is checked once per request; a close between checks is caught through the exception
        // from GetContextAsync.
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch
            {
                // The listener was stopped.
                return;
            }

            // One job at a time, so two receipts never interleave on a printer.
            try
            {
                Handle(context);
            }
            catch (Exception ex)
            {
                // Errors that Print does not catch, such as a failure while writing the response,
                // are logged here, and the loop goes on to the next request.
                _log("Print request failed: " + ex.Message);
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // The kiosk page comes from another origin, so every answer allows it, and the browser's
        // preflight is answered before it posts a job.
        response.AddHeader("Access-Control-Allow-Origin", "*");
        // A preflight gets an empty 204 and returns before any routing, so every path gets the
        // same answer.
        if (request.HttpMethod == "OPTIONS")
        {
            response.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            // Lets a page from a public origin reach this localhost server under the browser's
            // private-network access checks.
            response.AddHeader("Access-Control-Allow-Private-Network", "true");
            response.StatusCode = 204;
            response.Close();
            return;
        }

        // Anything other than a POST to exactly /print, such as GET /print or POST /print/, gets a
        // 404 with a JSON message.
        var (status, body) = request.HttpMethod == "POST" && request.Url.AbsolutePath == "/print"
            ? Print(request)
            : (404, JsonSerializer.Serialize(new { message = "Not found." }));
        // The JSON answer is sent as UTF-8, and the content length is set from the byte count
        // before the body is written.
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    private (int Status, string Body) Print(HttpListenerRequest request)
    {
        string printer;
        string text;
        try
        {
            // The body is decoded as UTF-8, whatever charset the request declares.
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var document = JsonDocument.Parse(reader.ReadToEnd());
            // A missing or non-string property reads as an empty string, which the checks below
            // turn into 400 answers. Only malformed JSON or a root that is not an object reaches
            // the catch.
            printer = ReadString(document.RootElement, "printer");
            text = ReadString(document.RootElement, "text");
        }
        catch
        {
            return Error(400, "The request body is not a JSON print job.");
        }

        // A fixed printer overrides whatever printer the page names.
        if (_settings.PrintMode == PrintRoutingMode.FixedPrinter)
            printer = _settings.DefaultPrinterName;

        // This check runs after the fixed-printer override, so in fixed mode an empty
        // DefaultPrinterName gives this 400 even when the page named a printer.
        if (string.IsNullOrWhiteSpace(printer))
            return Error(400, "No printer is named.");

        // ReadString never returns null, so only an empty string is refused here; whitespace-only
        // text is printed.
        if (string.IsNullOrEmpty(text))
            return Error(400, "There is no text to print.");

        try
        {
            // An unknown encoding name makes GetEncoding throw, and that is answered as a 500
            // below, the same as a spooler failure.
            var bytes = Encoding.GetEncoding(_settings.TextEncoding).GetBytes(text);
            SendRaw(printer, bytes);
            _log($"Printed {bytes.Length} bytes on {printer}.");
            return (200, JsonSerializer.Serialize(new { success = true }));
        }
        catch (Exception ex)
        {
            _log($"Print job for {printer} failed: {ex.Message}");
            // The exception message goes back to the page, so an unknown printer name appears in
            // the 500 body.
            return Error(500, ex.Message);
        }
    }

    /// <summary>
    /// Each error body has the single property message, for example {"message":"No printer is
    /// named."}.
    /// </summary>
    private static (int Status, string Body) Error(int status, string message)
    {
        return (status, JsonSerializer.Serialize(new { message }));
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        // GetString returns null only for a JSON null, which the ValueKind check already excludes;
        // the ?? keeps the return type non-null.
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Follows the winspool order: open, start document, start page, write, end page, end document,
    /// close. The nested finally blocks run EndDocPrinter once StartDocPrinterW has succeeded and
    /// ClosePrinter once the printer has been opened, even when a later step throws.
    /// </summary>
    private static void SendRaw(string printerName, byte[] bytes)
    {
        if (!OpenPrinterW(printerName, out var printer, IntPtr.Zero))
            throw new InvalidOperationException($"Printer '{printerName}' could not be opened.");

        try
        {
            // DataType RAW has the spooler pass the bytes on without rendering them. OutputFile
            // stays null, so the job goes to the printer rather than to a file.
            var document = new DocInfo1 { DocName = "QPos Desktop print job", DataType = "RAW" };
            // Level 1 matches the DOC_INFO_1 layout of DocInfo1. A zero job id means the spooler
            // refused the document.
            if (StartDocPrinterW(printer, 1, ref document) == 0)
                throw new InvalidOperationException($"Printer '{printerName}' did not accept the job.");

            try
            {
                // A short write counts as a failure, so the page is ended only after every byte
                // has been accepted.
                if (!StartPagePrinter(printer) || !WritePrinter(printer, bytes, bytes.Length, out var written) || written != bytes.Length)
                    throw new InvalidOperationException($"Printer '{printerName}' could not be written.");

                EndPagePrinter(printer);
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// The field order and Unicode strings must match DOC_INFO_1W, because the struct is marshalled
    /// by reference to StartDocPrinterW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// The W entry points with CharSet.Unicode pass printer and document names as UTF-16.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
