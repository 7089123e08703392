// Stand-in for Microsoft.Web.WebView2.Core (the Edge browser engine): keeps the scripts registered
// for new documents and reports each navigation as completed. Only the members MainForm calls are here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2
{
    private int _nextScriptId;

    internal Dictionary<string, string> Scripts { get; } = new();

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    // Raised by the real engine when a browser process dies; nothing here can fail that way.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        var id = (++_nextScriptId).ToString();
        Scripts[id] = javaScript;
        return Task.FromResult(id);
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id)
    {
        Scripts.Remove(id);
    }

    internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs args)
    {
        NavigationCompleted?.Invoke(this, args);
    }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
    {
        IsSuccess = isSuccess;
    }

    public bool IsSuccess { get; }
    public string WebErrorStatus { get; } = "";
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public string ProcessFailedKind { get; } = "";
}
