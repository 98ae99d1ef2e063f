using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IdentityModel.OidcClient.Browser;

namespace Telnotor.Identity.Client.Wpf;

/// <summary>
/// Sign-in through the system browser with a loopback redirect (RFC 8252): the authorize or
/// end-session URL is opened in the user's default browser, and the identity server's redirect
/// comes back to a listener on this machine's loopback address. The port is picked once, when the
/// browser is built, so <see cref="RedirectUri"/> stays the same for login and logout.
/// </summary>
public sealed class LoopbackSystemBrowser : IBrowser
{
    private readonly string _appName;

    public LoopbackSystemBrowser(string appName)
    {
        _appName = appName;
        RedirectUri = $"http://{IPAddress.Loopback}:{GetFreeLoopbackPort()}/";
    }

    /// <summary>The loopback address the identity server redirects back to.</summary>
    public string RedirectUri { get; }

    /// <summary>
    /// Listens on <see cref="RedirectUri"/>, opens the system browser on the start URL and returns
    /// the first request that arrives back (the full callback URL with its query). The browser gets
    /// a short page telling the user to return to the app. Runs out after the options' timeout;
    /// cancelling the token ends the wait with an exception.
    /// </summary>
    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(RedirectUri);
        listener.Start();

        try
        {
            // On Windows this is the default browser; on Linux xdg-open (which honours $BROWSER),
            // on macOS open.
            Process.Start(new ProcessStartInfo(options.StartUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
        }

        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().WaitAsync(options.Timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "The browser did not come back in time." };
        }

        // The raw URL keeps the query exactly as the identity server encoded it.
        string response = RedirectUri.TrimEnd('/') + context.Request.RawUrl;
        await AnswerBrowserAsync(context.Response);
        return new BrowserResult { ResultType = BrowserResultType.Success, Response = response };
    }

    private async Task AnswerBrowserAsync(HttpListenerResponse response)
    {
        string name = WebUtility.HtmlEncode(_appName);
        byte[] page = Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{name}</title></head>" +
            $"<body><p>You can close this window and return to {name}.</p></body></html>");
        response.StatusCode = 200;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = page.Length;
        await response.OutputStream.WriteAsync(page);
        response.Close();
    }

    /// <summary>A port the system has just handed out as free on the loopback address.</summary>
    private static int GetFreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }
}
