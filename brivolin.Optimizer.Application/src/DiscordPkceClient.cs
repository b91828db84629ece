using System.Text;
using System.Text.Json;

namespace brivolin.Optimizer.Application;

/// <summary>
/// Discord desktop OAuth: PKCE authorization-code flow over a loopback redirect
/// (RFC 8252), using the system browser and a short-lived local listener.
/// </summary>
public sealed class DiscordPkceClient
{
    /// <summary>
    /// Fallback OAuth application identifier, used when neither an environment variable
    /// nor a local configuration file supplies one; IsConfigured stays false with it.
    /// </summary>
    public const string DefaultClientId = "YOUR_DISCORD_CLIENT_ID";
    /// <summary>
    /// Fixed so the redirect URI is stable; it has to match the redirect registered for the Discord
    /// application exactly.
    /// </summary>
    public const int LoopbackPort = 17883;

    /// <summary>
    /// Resolved once at type load; later changes only come through UsePublicClientId.
    /// </summary>
    public static string ClientId { get; private set; } = ResolveClientId();
    public static string RedirectUri => $"http://127.0.0.1:{LoopbackPort}/";
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId) && ClientId != DefaultClientId;

    /// <summary>Whether the server reported Discord sign-in as enabled.</summary>
    public static bool ServerReady { get; private set; }

    /// <summary>
    /// Adopts the server-configured client id when available; a public identifier is
    /// allowed to change without a new client build.
    /// </summary>
    public static void UsePublicClientId(string? clientId)
    {
        // Strips surrounding quotes as well as whitespace, so "\"123\"" becomes "123".
        var value = (clientId ?? string.Empty).Trim().Trim('"');
        // An empty value from the server keeps the locally resolved id instead of clearing it.
        if (value.Length == 0) return;
        ClientId = value;
    }

    /// <summary>Applies a server public-auth-status snapshot to the desktop client.</summary>
    public static void ApplyServerStatus(bool configured, string? clientId)
    {
        // ServerReady is set even when no client id is supplied.
        ServerReady = configured;
        UsePublicClientId(clientId);
    }

    /// <summary>
    /// Runs interactive Discord sign-in and returns a server-exchangeable code. Throws on
    /// cancellation or timeout; the caller exchanges the code.
    /// </summary>
    public async Task<GoogleAuthorizationCode> SignInAsync(CancellationToken cancellationToken)
    {
        if (!IsConfigured) throw new InvalidOperationException("Discord sign-in is not configured.");

        // The state value sent in the URL must be echoed back by the callback.
        var (verifier, challenge, state) = LoopbackOAuth.CreatePkce();
        // Scopes are escaped as one value, so the space becomes %20.
        var url = "https://discord.com/oauth2/authorize?client_id=" + Uri.EscapeDataString(ClientId)
                  + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
                  + "&response_type=code&scope=" + Uri.EscapeDataString("identify email")
                  + "&code_challenge=" + challenge + "&code_challenge_method=S256"
                  + "&state=" + Uri.EscapeDataString(state) + "&prompt=consent";

        try
        {
            // Waits up to three minutes for the browser to call back on the loopback port.
            return await LoopbackOAuth.AuthorizeAsync(
                url, LoopbackPort, state, verifier, "Discord sign-in was cancelled.", TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Rethrown as InvalidOperationException so callers handle timeout and cancellation by
            // one exception type.
            throw new InvalidOperationException("Discord sign-in timed out. Please try again.");
        }
    }

    private static string ResolveClientId()
    {
        // Checked in order: environment variables first, then the file next to the executable,
        // then the built-in fallback.
        foreach (var candidate in new[]
        {
            Environment.GetEnvironmentVariable("DISCORD_CLIENT_ID"),
            Environment.GetEnvironmentVariable("BRIVOLIN_DISCORD_CLIENT_ID"),
            ReadSidecar(),
            DefaultClientId,
        })
        {
            var value = (candidate ?? string.Empty).Trim().Trim('"');
            // The first non-blank candidate wins, so a blank environment variable does not hide a
            // later source.
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return string.Empty;
    }

    private static string? ReadSidecar()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "discord-oauth.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Both camelCase and PascalCase keys are accepted.
            if (doc.RootElement.TryGetProperty("clientId", out var id)) return id.GetString();
            if (doc.RootElement.TryGetProperty("ClientId", out var id2)) return id2.GetString();
        }
        catch { /* optional configuration file */ }
        return null;
    }
}
