/*
 * Runs one OAuth authorization-code sign-in through the system browser and a listener on
 * 127.0.0.1. CreatePkce supplies a verifier, an S256 challenge and a state. AuthorizeAsync opens
 * authorizeUrl exactly as given, so the challenge and state must already be in it, and the same
 * state and verifier must be passed in. It returns the code together with the verifier and the
 * exact redirect URI for the token exchange. A process-wide flag lets only one sign-in run at a
 * time.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace brivolin.Optimizer.Application;

/// <summary>
/// PKCE pair and loopback redirect (RFC 8252) shared by the Google and Discord sign-in clients:
/// listens on http://127.0.0.1:{port}/, opens the system browser and waits for ?code=&amp;state=.
/// </summary>
public static class LoopbackOAuth
{
    /// <summary>
    /// Reused both when the flag is held and when the port cannot be opened.
    /// </summary>
    private const string AlreadyInProgress = "Sign-in is already in progress.";
    /// <summary>
    /// 0 when idle and 1 while AuthorizeAsync runs; it is shared by every caller in the process.
    /// </summary>
    private static int _busy;

    public static (string Verifier, string Challenge, string State) CreatePkce()
    {
        // 32 random bytes encode to 43 base64url characters, inside the 43–128 range that PKCE
        // allows for a verifier.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The challenge is the SHA-256 of the verifier's ASCII bytes (32 bytes, so 43 characters);
        // the state is 16 random bytes, so 22 characters.
        return (verifier, challenge, Base64Url(RandomNumberGenerator.GetBytes(16)));
    }

    /// <summary>
    /// Throws InvalidOperationException(cancelledMessage) when the user denies access,
    /// TimeoutException after timeout, OperationCanceledException when ct fires, and
    /// InvalidOperationException("…already in progress") when another sign-in holds the port.
    /// </summary>
    public static async Task<GoogleAuthorizationCode> AuthorizeAsync(string authorizeUrl, int port, string expectedState,
        string verifier, string cancelledMessage, TimeSpan timeout, CancellationToken ct)
    {
        // Exchange returns the previous value, so only the first caller sees 0. This throw happens
        // before the try, so a rejected caller never clears the flag of the sign-in that holds it.
        if (Interlocked.Exchange(ref _busy, 1) == 1) throw new InvalidOperationException(AlreadyInProgress);
        // HttpListener prefixes must end in '/', and this exact string is returned for the token
        // exchange.
        var redirectUri = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        try
        {
            listener.Prefixes.Add(redirectUri);
            // A port already held by another listener makes Start fail; this is reported the same
            // way, and the finally clears the flag.
            try { listener.Start(); }
            catch (HttpListenerException) { throw new InvalidOperationException(AlreadyInProgress); }

            Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

            // The linked token fires on either the caller's token or the timeout, and the
            // registration below stops the listener to end the wait.
            using var timer = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
            // GetContextAsync takes no token; stopping the listener ends the wait.
            using var stop = linked.Token.Register(listener.Stop);
            while (true)
            {
                HttpListenerContext context;
                // The catch filter turns listener errors into cancellation only after a stop was
                // requested; other failures propagate unchanged.
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (linked.IsCancellationRequested)
                {
                    // The caller's token is checked first, so its cancellation surfaces as
                    // OperationCanceledException, and only the timer's becomes TimeoutException.
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException("Sign-in timed out.");
                }

                var query = context.Request.QueryString;
                var code = query["code"];
                // An empty error parameter counts as no error.
                var error = string.IsNullOrEmpty(query["error"]) ? null : query["error"];
                // Requests without code or error (favicon and the like) are answered and ignored.
                if (string.IsNullOrEmpty(code) && error is null)
                {
                    Reply(context, 404, string.Empty);
                    continue;
                }

                var stateOk = query["state"] == expectedState;
                // The browser tab gets a page before any throw, so the user sees an outcome even
                // when the sign-in fails.
                Reply(context, 200, stateOk && error is null
                    ? "Sign-in complete. You can close this tab and return to brivolin Optimizer."
                    : "Sign-in was not completed. You can close this tab.");
                // A state mismatch is rejected even when a code is present.
                if (!stateOk) throw new InvalidOperationException("Sign-in could not be completed: the reply did not match this request.");
                if (error is not null) throw new InvalidOperationException(error == "access_denied" ? cancelledMessage : error);
                // The earlier check guarantees a non-empty code here, since error is null.
                return new GoogleAuthorizationCode(code!, verifier, redirectUri);
            }
        }
        finally
        {
            // Cleared on every exit after the flag was taken, including a timeout, a cancellation
            // or a failed Start.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private static void Reply(HttpListenerContext context, int status, string text)
    {
        // The text is HTML-encoded before it goes into the page.
        var body = Encoding.UTF8.GetBytes($"<!doctype html><html><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        // The length is set before the body is written, and Close sends the response.
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>
    /// Base64 with padding removed and '+' and '/' replaced by '-' and '_'; 32 bytes give 44
    /// characters with one '=', so 43 remain.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
