using System.Net;
using System.Text;
using System.Web;

namespace MyRGB.Cloud;

/// <summary>Runs one OAuth sign-in through the system browser and returns the
/// authorization code. Nothing here knows what it is signing in to.</summary>
internal static class BrowserSignIn
{
    /// <summary>The exact loopback ports the app was whitelisted for. MyRGB takes
    /// the first one it can get the lock on, so a second running copy opens its
    /// own tab instead of failing; if none are free, sign-in fails with an error
    /// that says why.</summary>
    public static readonly int[] Ports = [6744, 6745, 6746];

    private const string DonePage = """
        <!doctype html><html><head><meta charset="utf-8"><title>MyRGB</title>
        <style>body{font-family:Segoe UI,sans-serif;background:#0b0b12;color:#e8e8f0;display:grid;place-items:center;height:100vh;margin:0}
        div{text-align:center}h1{font-size:22px}p{color:#8a8fa8}</style></head>
        <body><div><h1>{0}</h1><p>{1}</p></div></body></html>
        """;

    public static async Task<string> GetCodeAsync(Func<string, string> authorizeUrl, CancellationToken ct)
    {
        // The redirect URI must use the same port the listener actually bound to, otherwise the
        // browser's callback reaches nothing.
        using var listener = Listen(out var port);
        var redirectUri = $"http://localhost:{port}/callback";
        Browser.Open(authorizeUrl(redirectUri));

        // The overall limit covers a user who wanders off mid-sign-in; the
        // caller's token covers the app shutting down.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // Stopping the listener is what makes a pending GetContextAsync throw, and that throw is
        // how the timeout or the caller's cancellation gets out of the loop.
        using var _ = timeout.Token.Register(listener.Stop);

        HttpListenerContext ctx;
        for (;;)
        {
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (timeout.IsCancellationRequested)
            { throw ct.IsCancellationRequested ? new OperationCanceledException(ct) : new CloudException("Sign-in timed out. Please try again."); }

            // Browsers ask for /favicon.ico and the like; ignoring those means a
            // stray one can't consume the sign-in's one callback.
            if (ctx.Request.Url?.AbsolutePath != "/callback")
            { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
            break;
        }

        var q = HttpUtility.ParseQueryString(ctx.Request.Url!.Query);
        var code = q["code"];
        var error = q["error_description"] ?? q["error"];

        // The browser tab gets a readable page in either case before any exception reaches the
        // caller.
        await Respond(ctx, code is not null
            ? ("You're signed in to MyRGB", "You can close this tab and go back to the app.")
            : ("Sign-in didn't finish", error ?? "Please go back to MyRGB and try again."));

        return code ?? throw new CloudException(error ?? "Sign-in was cancelled.");
    }

    private static HttpListener Listen(out int port)
    {
        foreach (var p in Ports)
        {
            var l = new HttpListener();
            l.Prefixes.Add($"http://localhost:{p}/");
            // A port that another copy already holds throws here, and the next port in the list is
            // tried.
            try { l.Start(); port = p; return l; }
            catch (HttpListenerException) { l.Close(); }
        }
        throw new CloudException("MyRGB couldn't open a local port to finish sign-in. Close other copies of MyRGB and try again.");
    }

    private static async Task Respond(HttpListenerContext ctx, (string, string) message)
    {
        // Text from the provider's error parameters is HTML-encoded so it can't insert markup into
        // the page.
        var html = DonePage.Replace("{0}", WebUtility.HtmlEncode(message.Item1))
                           .Replace("{1}", WebUtility.HtmlEncode(message.Item2));
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}
