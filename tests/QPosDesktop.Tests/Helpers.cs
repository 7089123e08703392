using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;

// Tests share the per-user settings file, the print queues and Velopack's process-wide locator.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QPosDesktop.Tests;

/// <summary>
/// Runs a test on its own UI thread, and closes every dialog that opens over it (message boxes,
/// settings) after handing it to the test, so a failing path ends the test instead of blocking it.
/// </summary>
internal static class Ui
{
    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { body(); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        error?.Throw();
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Each dialog over <paramref name="owner"/> is passed to onDialog, then closed.</summary>
    public static System.Windows.Forms.Timer WatchDialogs(Form owner, Action<Form> onDialog)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != owner && form.Visible).ToList())
            {
                onDialog(dialog);
                dialog.Close();
            }
        };
        timer.Start();
        return timer;
    }

    public static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }
}

/// <summary>The vendor's API as the device service meets it: answers set by the test, requests kept.</summary>
internal sealed class FakeApi : IDisposable
{
    private readonly HttpListener _listener = new();

    public FakeApi()
    {
        Url = $"http://localhost:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public Dictionary<string, (int Status, string Body)> Answers { get; } = new();
    public List<(string Path, string? Tenant, string? Authorization, string Body)> Requests { get; } = new();

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (Requests)
                Requests.Add((path, context.Request.Headers["X-Tenant"], context.Request.Headers["Authorization"], body));
            var (status, answer) = Answers.TryGetValue(path, out var known) ? known : (404, "{}");
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
