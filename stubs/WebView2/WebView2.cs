// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge-backed browser control): a plain
// control that shows, in a read-only text box, the URL it was sent to and the scripts registered
// for new documents at that moment. Only the members MainForm calls are here.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Panel
{
    private readonly TextBox _page = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
    private Uri? _source;

    public WebView2()
    {
        Controls.Add(_page);
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            var scripts = CoreWebView2?.Scripts.Values.ToArray() ?? Array.Empty<string>();
            _page.Text = $"Navigated to {value}\r\n\r\nScripts run on each new document:\r\n{string.Join("\r\n\r\n", scripts)}";
            CoreWebView2?.OnNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs(true));
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }
}
