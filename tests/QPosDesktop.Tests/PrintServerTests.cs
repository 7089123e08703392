/*
 * Posts print jobs to a running PrintServer over HTTP and checks both the JSON answers and the
 * bytes that reached each printer queue. Each test starts a server on a free port with a chosen
 * routing mode. Printed reads the file where a queue's output lands: Kitchen maps to one file, and
 * every other name maps to another. Markers made from fresh GUIDs let a test find its own job in
 * files shared with other tests. The tests cover port binding, code-page encoding, fixed-printer
 * routing, rejected jobs and the CORS preflight.
 */
using System.IO;
using System.Net;
using System.Text;
using QPosDesktop;

namespace QPosDesktop.Tests;

/// <summary>
/// Jobs go through the spooler stand-in to CUPS, whose queues Receipt and Kitchen end in the printer
/// stand-in's files (stubs/setup.sh).
/// </summary>
public class PrintServerTests
{
    /// <summary>
    /// The folder where the queues' output ends up as files.
    /// </summary>
    private const string PrinterFolder = "/tmp/qpos-printers";
    private static readonly HttpClient Client = new();
    /// <summary>
    /// Latin-1 maps each byte to the character with the same code, so printed bytes can be compared
    /// as text.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    private static async Task<(HttpStatusCode Status, string Body)> PostAsync(DesktopSettings settings, string json)
    {
        using var response = await Client.PostAsync($"http://localhost:{settings.PrintPort}/print", new StringContent(json, Encoding.UTF8, "application/json"));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>What a printer received, one byte a character.</summary>
    private static string Printed(string printer)
    {
        // A missing file reads as an empty string, so nothing printed yet simply fails to match.
        var path = Path.Combine(PrinterFolder, printer == "Kitchen" ? "printer-9101.bin" : "printer-9100.bin");
        return File.Exists(path) ? Latin1.GetString(File.ReadAllBytes(path)) : "";
    }

    /// <summary>
    /// Polls for up to 30 seconds, because the bytes reach the file some time after the server
    /// answers.
    /// </summary>
    private static void WaitForPrint(string printer, string expected) => Ui.WaitFor(() => Printed(printer).Contains(expected), 30);

    private static (DesktopSettings Settings, PrintServer Server, List<string> Log) Start(PrintRoutingMode mode, string defaultPrinter = "")
    {
        // A free port for each server keeps tests from colliding with each other or with the
        // default port.
        var settings = new DesktopSettings { PrintPort = FakeApi.FreePort(), PrintMode = mode, DefaultPrinterName = defaultPrinter };
        var log = new List<string>();
        // Log lines arrive from the listen loop's thread, hence the lock.
        var server = new PrintServer(settings, message => { lock (log) log.Add(message); });
        server.Start();
        return (settings, server, log);
    }

    [Fact]
    public void StartOnABoundPortThrowsAndStopFreesThePort()
    {
        var (settings, first, _) = Start(PrintRoutingMode.RequestPrinterName);
        using var second = new PrintServer(settings, _ => { });
        // A second bind on the same port fails, and that server stays not running.
        Assert.ThrowsAny<Exception>(() => second.Start());
        Assert.False(second.IsRunning);

        // Stopping the first server frees the port, which a third server then binds.
        first.Stop();
        Assert.False(first.IsRunning);
        using var third = new PrintServer(settings, _ => { });
        third.Start();
        Assert.True(third.IsRunning);
    }

    [Fact]
    public async Task AJobReachesTheNamedPrinterAsCp858()
    {
        var (settings, server, log) = Start(PrintRoutingMode.RequestPrinterName);
        using var _ = server;
        var marker = Guid.NewGuid().ToString("N");

        // The euro sign exercises the code page: in CP858 it is byte 0xD5, which Printed reads as
        // U+00D5.
        var answer = await PostAsync(settings, $"{{\"printer\": \"Kitchen\", \"text\": \"{marker} Total 5,00 €\"}}");

        Assert.Equal((HttpStatusCode.OK, "{\"success\":true}"), answer);
        WaitForPrint("Kitchen", marker + " Total 5,00 \u00D5");
        Assert.Contains(log, line => line.Contains("Kitchen"));
    }

    [Fact]
    public async Task AFixedPrinterIgnoresThePrinterTheRequestNames()
    {
        var (settings, server, _) = Start(PrintRoutingMode.FixedPrinter, "Kitchen");
        using var _ = server;
        var marker = Guid.NewGuid().ToString("N");

        // The page names Receipt, but fixed mode sends the job to Kitchen.
        var answer = await PostAsync(settings, $"{{\"printer\": \"Receipt\", \"text\": \"{marker}\"}}");

        Assert.Equal(HttpStatusCode.OK, answer.Status);
        WaitForPrint("Kitchen", marker);
        Assert.DoesNotContain(marker, Printed("Receipt"));
    }

    [Fact]
    public async Task RejectedJobsAnswerWhyAndPrintNothing()
    {
        var (settings, server, _) = Start(PrintRoutingMode.RequestPrinterName);
        using var _ = server;
        var marker = Guid.NewGuid().ToString("N");

        // A missing printer or missing text gives a 400 with the message. An unknown printer fails
        // in SendRaw and gives a 500 whose message includes the printer name.
        Assert.Equal((HttpStatusCode.BadRequest, "{\"message\":\"No printer is named.\"}"), await PostAsync(settings, $"{{\"text\": \"{marker}\"}}"));
        Assert.Equal((HttpStatusCode.BadRequest, "{\"message\":\"There is no text to print.\"}"), await PostAsync(settings, "{\"printer\": \"Kitchen\"}"));
        var unknown = await PostAsync(settings, $"{{\"printer\": \"Nowhere\", \"text\": \"{marker}\"}}");
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
        Assert.Contains("Nowhere", unknown.Body);

        // A later job on each queue lands after anything the rejected ones might have sent.
        var after = Guid.NewGuid().ToString("N");
        foreach (var printer in new[] { "Receipt", "Kitchen" })
        {
            await PostAsync(settings, $"{{\"printer\": \"{printer}\", \"text\": \"{after}\"}}");
            WaitForPrint(printer, after);
            // The marker from the rejected jobs must be absent from both files.
            Assert.DoesNotContain(marker, Printed(printer));
        }
    }

    [Fact]
    public async Task ThePagesPreflightIsAnswered()
    {
        var (settings, server, _) = Start(PrintRoutingMode.RequestPrinterName);
        using var _ = server;
        using var request = new HttpRequestMessage(new HttpMethod("OPTIONS"), $"http://localhost:{settings.PrintPort}/print");
        // Origin and Access-Control-Request-Method make this a browser-style preflight.
        request.Headers.Add("Origin", "https://demo.pos-one.example");
        request.Headers.Add("Access-Control-Request-Method", "POST");

        using var response = await Client.SendAsync(request);

        // The preflight gets a 204 with the wildcard origin and POST among the allowed methods.
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }
}
