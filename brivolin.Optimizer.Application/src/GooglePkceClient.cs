/*
 * Builds a PKCE authorization URL for Google OAuth and passes it, with the loopback port, state
 * and verifier, to LoopbackOAuth.AuthorizeAsync, whose result is returned to the caller. The
 * client id is resolved once at type initialization from two environment variables, a sidecar JSON
 * file beside the executable, or a placeholder. UsePublicClientId or ApplyServerStatus can replace
 * it later. Sign-in is refused while only the placeholder is installed.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace brivolin.Optimizer.Application;

public sealed record GoogleAuthorizationCode(string Code, string Verifier, string RedirectUri);

public sealed class GooglePkceClient
{
    /// <summary>
    /// Placeholder value: ResolveClientId falls back to it, and IsConfigured stays false until an
    /// override, env var or sidecar file replaces it.
    /// </summary>
    public const string DefaultClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
    /// <summary>
    /// RedirectUri and the port passed to LoopbackOAuth both come from this value, so they always
    /// agree.
    /// </summary>
    public const int LoopbackPort = 17882;

    private static string _overrideClientId = string.Empty;

    public static string RedirectUri => $"http://127.0.0.1:{LoopbackPort}/";

    /// <summary>
    /// Computed once when the class initializes; later changes to environment variables or the
    /// sidecar file are not picked up.
    /// </summary>
    public static string ClientId { get; private set; } = ResolveClientId();

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId) && ClientId != DefaultClientId;

    /// <summary>True when the installed client ID uses Google's OAuth client format.</summary>
    public static bool LooksLikeOauthClientId =>
        ClientId.Contains(".apps.googleusercontent.com", StringComparison.OrdinalIgnoreCase);

    public static bool ServerReady { get; private set; }

    /// <summary>
    /// Blank or whitespace input is ignored and keeps the current id; other input is normalized
    /// first, so a missing trailing ".com" is repaired.
    /// </summary>
    public static void UsePublicClientId(string? clientId)
    {
        var normalized = Normalize(clientId);
        if (string.IsNullOrWhiteSpace(normalized)) return;
        _overrideClientId = normalized;
        ClientId = normalized;
    }

    public static void ApplyServerStatus(bool configured, string? clientId)
    {
        // ServerReady is set even when clientId is null and the installed id stays unchanged.
        ServerReady = configured;
        UsePublicClientId(clientId);
    }

    public async Task<GoogleAuthorizationCode> SignInAsync(CancellationToken cancellationToken)
        => await AuthorizeAsync("openid email profile", offline: false, prompt: "select_account", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Unlike plain sign-in, this requests the mail send and read-only scopes with offline access
    /// and a forced consent prompt.
    /// </summary>
    public async Task<GoogleAuthorizationCode> ConnectGmailAsync(CancellationToken cancellationToken)
        => await AuthorizeAsync("openid email profile " +
            "https://www.googleapis.com/auth/gmail.send " +
            "https://www.googleapis.com/auth/gmail.readonly",
            offline: true, prompt: "consent", cancellationToken).ConfigureAwait(false);

    private async Task<GoogleAuthorizationCode> AuthorizeAsync(
        string scope, bool offline, string prompt, CancellationToken cancellationToken)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException(
                "Google sign-in is not configured. Set GOOGLE_CLIENT_ID for this installation.");
        }

        // The verifier stays local and is returned with the code; only its challenge goes into the
        // URL.
        var (verifier, challenge, state) = LoopbackOAuth.CreatePkce();
        var authUri =
            "https://accounts.google.com/o/oauth2/v2/auth" +
            "?client_id=" + Uri.EscapeDataString(ClientId) +
            "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) +
            "&response_type=code" +
            "&scope=" + Uri.EscapeDataString(scope) +
            "&code_challenge=" + challenge +
            "&code_challenge_method=S256" +
            "&state=" + Uri.EscapeDataString(state) +
            "&prompt=" + prompt +
            "&access_type=" + (offline ? "offline" : "online");
        // A timeout becomes a user-facing InvalidOperationException; cancellation and other
        // failures propagate as LoopbackOAuth raises them.
        try
        {
            return await LoopbackOAuth.AuthorizeAsync(
                authUri, LoopbackPort, state, verifier,
                "Google sign-in was cancelled.", TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("Google sign-in timed out. Please try again.");
        }
    }

    /// <summary>
    /// Order of precedence: override, GOOGLE_CLIENT_ID, BRIVOLIN_GOOGLE_CLIENT_ID, sidecar file,
    /// default; the first non-blank value after Normalize wins.
    /// </summary>
    private static string ResolveClientId()
    {
        if (!string.IsNullOrWhiteSpace(_overrideClientId)) return _overrideClientId;

        var candidates = new List<string?>
        {
            Environment.GetEnvironmentVariable("GOOGLE_CLIENT_ID"),
            Environment.GetEnvironmentVariable("BRIVOLIN_GOOGLE_CLIENT_ID"),
            ReadSidecar(),
            DefaultClientId,
        };
        // Candidates are tried in list order. Because the placeholder is last and non-blank, the
        // loop returns it when nothing else is set.
        foreach (var candidate in candidates)
        {
            var normalized = Normalize(candidate);
            if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
        }
        return string.Empty;
    }

    /// <summary>Common paste mistake: dropping the trailing ".com" from client IDs.</summary>
    private static string Normalize(string? value)
    {
        // Trims whitespace, then surrounding quotes, so a quoted, space-padded id ending in
        // ".apps.googleusercontent" comes back unquoted with ".com" appended. A value made only of
        // quotes becomes empty.
        var trimmed = (value ?? string.Empty).Trim().Trim('"');
        if (trimmed.Length == 0) return string.Empty;
        if (trimmed.EndsWith(".apps.googleusercontent", StringComparison.OrdinalIgnoreCase))
            return trimmed + ".com";
        return trimmed;
    }

    private static string? ReadSidecar()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "google-oauth.json");
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Reads "clientId" first and falls back to "ClientId". A non-string value or bad JSON
            // throws into the catch, which returns null so the next candidate is used.
            return document.RootElement.TryGetProperty("clientId", out var id)
                ? id.GetString()
                : document.RootElement.TryGetProperty("ClientId", out var alt) ? alt.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
