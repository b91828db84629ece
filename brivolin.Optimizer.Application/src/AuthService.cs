/*
 * Wraps the server's authentication and account endpoints and keeps the session tokens the server
 * issues in a TokenStore. Every call that returns an AuthResponse goes through Exchange: password
 * login, admin login, email verification and external sign-in. Exchange saves tokens only when the
 * response succeeds and has a body. External sign-in and account linking first run a PKCE
 * authorization through the Google or Discord client and map its exceptions to status codes with
 * readable text. They then post the code, verifier and redirect URI to the server.
 * RefreshProviderStatusAsync passes the server's provider configuration to the static
 * ApplyServerStatus of each client type.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

/// <summary>Server status for external sign-in providers.</summary>
public sealed record OAuthStatusResponse(
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("secretConfigured")] bool SecretConfigured,
    [property: JsonPropertyName("redirectUri")] string? RedirectUri,
    [property: JsonPropertyName("clientId")] string? ClientId,
    [property: JsonPropertyName("looksLikeOauthClientId")] bool LooksLikeOauthClientId = false);

/// <summary>
/// Talks to the server's auth and account endpoints and stores the session
/// tokens the server returns.
/// </summary>
public sealed class AuthService
{
    private readonly BrivolinApiClient _api;
    private readonly TokenStore _store;
    /// <summary>
    /// One client per provider serves both sign-in and account linking.
    /// </summary>
    private readonly GooglePkceClient _google = new();
    private readonly DiscordPkceClient _discord = new();

    public AuthService(BrivolinApiClient api, TokenStore store)
    {
        _api = api;
        _store = store;
    }

    /// <summary>Read server Google/Discord OAuth status and update PKCE clients.</summary>
    public async Task RefreshProviderStatusAsync(CancellationToken ct)
    {
        // When the Google status call fails or returns no body, nothing is applied and the Discord
        // request still follows. Both requests are sent with auth: true.
        var gStatus = await _api.SendAsync<OAuthStatusResponse>(HttpMethod.Get, "api/auth/google/status", null, ct, auth: true).ConfigureAwait(false);
        if (gStatus.Succeeded && gStatus.Value is not null)
            GooglePkceClient.ApplyServerStatus(gStatus.Value.Configured, gStatus.Value.ClientId);

        var dStatus = await _api.SendAsync<OAuthStatusResponse>(HttpMethod.Get, "api/auth/discord/status", null, ct, auth: true).ConfigureAwait(false);
        if (dStatus.Succeeded && dStatus.Value is not null)
            DiscordPkceClient.ApplyServerStatus(dStatus.Value.Configured, dStatus.Value.ClientId);
    }

    /// <summary>
    /// Unlike the Exchange-based calls, registration stores no tokens.
    /// </summary>
    public Task<ApiResult<RegisterResponse>> RegisterAsync(RegisterRequest request, CancellationToken ct)
        => _api.SendAsync<RegisterResponse>(HttpMethod.Post, "api/auth/register", request, ct);

    public Task<ApiResult<AuthResponse>> LoginAsync(LoginRequest request, CancellationToken ct)
        => Exchange("api/auth/login", request, ct);

    /// <summary>
    /// The authorization is passed as a lambda, so the PKCE flow starts only inside ExternalAsync's
    /// try block, after the production localhost check.
    /// </summary>
    public Task<ApiResult<AuthResponse>> GoogleAsync(
        bool rememberMe,
        CancellationToken ct)
        => ExternalAsync("Google", () => _google.SignInAsync(ct), "api/auth/google/code", rememberMe, ct);

    public Task<ApiResult<AuthResponse>> DiscordAsync(
        bool rememberMe,
        CancellationToken ct)
        => ExternalAsync("Discord", () => _discord.SignInAsync(ct), "api/auth/discord/code", rememberMe, ct);

    /// <summary>Link Google to the current signed-in account.</summary>
    public Task<ApiResult<object>> ConnectGoogleAsync(CancellationToken ct)
        => ConnectAsync("google", () => _google.SignInAsync(ct), ct);

    /// <summary>
    /// Linking goes through ConnectAsync, which saves no tokens, so the current session stays in
    /// place.
    /// </summary>
    public Task<ApiResult<object>> ConnectDiscordAsync(CancellationToken ct)
        => ConnectAsync("discord", () => _discord.SignInAsync(ct), ct);

    /// <summary>
    /// The provider text is placed straight into the path; for example, "google" gives
    /// api/account/identities/google.
    /// </summary>
    public Task<ApiResult<object>> DisconnectProviderAsync(string provider, CancellationToken ct)
        => _api.SendAsync<object>(HttpMethod.Delete, $"api/account/identities/{provider}", null, ct);

    /// <summary>Admin password login.</summary>
    public Task<ApiResult<AuthResponse>> AdminLoginAsync(string username, string password, CancellationToken ct)
        => Exchange("api/auth/admin-login", new { username, password }, ct);

    /// <summary>
    /// Sends this device's refresh token to the server's logout endpoint, then
    /// clears the local token store.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        // With nothing stored, no server call is made and only the local clear runs.
        var current = _store.Load();
        if (current is not null)
        {
            // Sent without the auth header; the refresh token in the body names the session. The
            // result is not inspected.
            await _api.SendAsync<object>(HttpMethod.Post, "api/auth/logout",
                new RefreshRequest(current.RefreshToken), ct, auth: false).ConfigureAwait(false);
        }

        // Local sign-out always completes, even when the server call failed.
        _store.Clear();
    }

    /// <summary>Requests a password-reset mail.</summary>
    public Task<ApiResult<object>> ForgotPasswordAsync(string email, CancellationToken ct)
        => _api.SendAsync<object>(
            HttpMethod.Post, "api/auth/forgot-password",
            new ForgotPasswordRequest(email), ct);

    public Task<ApiResult<object>> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken ct)
        => _api.SendAsync<object>(HttpMethod.Post, "api/auth/reset-password", request, ct);

    /// <summary>
    /// Goes through Exchange, so a successful verification also stores the returned tokens and
    /// signs the user in.
    /// </summary>
    public Task<ApiResult<AuthResponse>> VerifyEmailAsync(string email, string code, CancellationToken ct)
        => Exchange("api/auth/verify-email", new VerifyEmailRequest(email, code), ct);

    public Task<ApiResult<VerifyIssueResponse>> ResendVerifyAsync(string email, CancellationToken ct)
        => _api.SendAsync<VerifyIssueResponse>(
            HttpMethod.Post, "api/auth/resend-verify", new ResendVerifyRequest(email), ct);

    public Task<ApiResult<object>> ChangeEmailAsync(ChangeEmailRequest request, CancellationToken ct)
        => _api.SendAsync<object>(HttpMethod.Post, "api/auth/change-email", request, ct);

    public Task<ApiResult<MeResponse>> MeAsync(CancellationToken ct)
        => _api.SendAsync<MeResponse>(HttpMethod.Get, "api/users/me", null, ct);

    /// <summary>Profile, linked providers, sessions and server-assigned free tweaks of the signed-in user.</summary>
    public Task<ApiResult<AccountSnapshotDto>> AccountSnapshotAsync(CancellationToken ct)
        => _api.SendAsync<AccountSnapshotDto>(HttpMethod.Get, "api/account", null, ct);

    public Task<ApiResult<object>> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct)
        => _api.SendAsync<object>(HttpMethod.Post, "api/account/password", request, ct);

    public Task<ApiResult<object>> ChangeAdminPasswordAsync(
        string currentPassword, string newPassword, string confirmNewPassword, CancellationToken ct)
        => _api.SendAsync<object>(HttpMethod.Post, "api/admin/security/password",
            new { currentPassword, newPassword, confirmNewPassword }, ct);

    private async Task<ApiResult<AuthResponse>> ExternalAsync(
        string provider,
        Func<Task<GoogleAuthorizationCode>> authorize,
        string path,
        bool rememberMe,
        CancellationToken ct)
    {
        // In production mode with a localhost base URL, the method returns before any provider
        // authorization starts.
        if (ApiOptions.UseProductionRules() && ApiOptions.IsLocalhostUrl(_api.BaseUrl))
            return ApiResult<AuthResponse>.Unavailable(
                "Unable to connect to brivolin services.");

        GoogleAuthorizationCode code;
        try
        {
            // Exception mapping: InvalidOperationException gives 400, while TimeoutException and
            // OperationCanceledException give 408. A cancelled token passes the text "timed out"
            // to Friendly, so the UI shows "Google sign-in timed out. Please try again." An
            // HttpRequestException becomes the generic connection message.
            code = await authorize().ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            return ApiResult<AuthResponse>.Fail(400, Friendly(provider, ex.Message));
        }
        catch (TimeoutException ex)
        {
            return ApiResult<AuthResponse>.Fail(408, Friendly(provider, ex.Message));
        }
        catch (OperationCanceledException)
        {
            return ApiResult<AuthResponse>.Fail(408, Friendly(provider, "timed out"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return ApiResult<AuthResponse>.Unavailable(
                "Unable to connect to brivolin services.");
        }

        // Set before Exchange saves the tokens; the same flag also travels to the server in the
        // request body.
        _store.SetPersist(rememberMe);

        // The code, its PKCE verifier and the redirect URI used during authorization go to the
        // server together, because an OAuth code exchange must repeat the same redirect URI. The
        // same request type serves both providers.
        var body = new GoogleCodeRequest(code.Code, code.Verifier, code.RedirectUri, rememberMe);

        var result = await Exchange(path, body, ct).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // The server's status code is kept and only the message is rewritten. On success the
            // result is returned unchanged, and Exchange has already stored the tokens.
            return ApiResult<AuthResponse>.Fail(result.Status,
                Friendly(provider, result.Message));
        }

        return result;
    }

    private async Task<ApiResult<object>> ConnectAsync(
        string provider,
        Func<Task<GoogleAuthorizationCode>> authorize,
        CancellationToken ct)
    {
        // Maps authorization failures the same way as ExternalAsync, but has no production
        // localhost check and no clause for network exceptions.
        GoogleAuthorizationCode code;
        try
        {
            code = await authorize().ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            return ApiResult<object>.Fail(400, Friendly(provider, ex.Message));
        }
        catch (TimeoutException ex)
        {
            return ApiResult<object>.Fail(408, Friendly(provider, ex.Message));
        }
        catch (OperationCanceledException)
        {
            return ApiResult<object>.Fail(408, Friendly(provider, "timed out"));
        }

        // The remember flag is fixed to true, and nothing is written to the token store on
        // success.
        var body = new GoogleCodeRequest(code.Code, code.Verifier, code.RedirectUri, true);
        var result = await _api.SendAsync<object>(
            HttpMethod.Post, $"api/account/identities/{provider}/code", body, ct).ConfigureAwait(false);
        if (!result.Succeeded)
            return ApiResult<object>.Fail(result.Status, Friendly(provider, result.Message));
        return result;
    }

    /// <summary>Map server/client errors to one clear sentence the UI can show directly.</summary>
    private static string Friendly(string provider, string? message)
    {
        // The match ignores case, so ExternalAsync's "Google" and ConnectAsync's "google" both
        // resolve; any other provider is called "Sign-in".
        var name = provider.Equals("google", StringComparison.OrdinalIgnoreCase)
            ? "Google"
            : provider.Equals("discord", StringComparison.OrdinalIgnoreCase)
                ? "Discord"
                : "Sign-in";

        var raw = message ?? string.Empty;

        // Checks run in order and the first match wins. For example, "access_denied" gives
        // "Sign-in was cancelled.", and "invalid_grant: code expired" gets past the earlier checks
        // and gives "The Google sign-in session expired. Please try again."
        if (raw.Contains("cancelled", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("access_denied", StringComparison.OrdinalIgnoreCase))
            return "Sign-in was cancelled.";

        if (raw.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            return $"{name} sign-in timed out. Please try again.";

        if (raw.Contains("already in progress", StringComparison.OrdinalIgnoreCase))
            return "Sign-in is already in progress. Finish or wait, then try again.";

        // "connect" is a plain substring test, so any message that contains it lands here,
        // including "Unable to connect".
        if (raw.Contains("connect", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("HttpRequestException", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("SocketException", StringComparison.OrdinalIgnoreCase))
            return "Unable to connect to brivolin services.";

        if (raw.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("expired", StringComparison.OrdinalIgnoreCase))
            return $"The {name} sign-in session expired. Please try again.";

        if (raw.Contains("already linked", StringComparison.OrdinalIgnoreCase))
            return $"This {name} account is already linked to another account.";

        // Empty text, or text that names any exception type, becomes the generic sentence rather
        // than being shown raw.
        if (string.IsNullOrWhiteSpace(raw) || raw.Contains("Exception", StringComparison.OrdinalIgnoreCase))
            return $"{name} sign-in could not be completed. Please try again.";

        // Messages that already read as user-facing text, such as one containing "not configured"
        // or "temporarily unavailable", are returned verbatim. Any other text falls through to the
        // generic sentence.
        if (raw.Contains("could not be completed", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Sign-in was cancelled", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("not configured", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("already linked", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("already in progress", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("expired", StringComparison.OrdinalIgnoreCase))
            return raw;

        return $"{name} sign-in could not be completed. Please try again.";
    }

    private async Task<ApiResult<AuthResponse>> Exchange(
        string path, object body, CancellationToken ct)
    {
        var result = await _api.SendAsync<AuthResponse>(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
        // A failed or empty response leaves the stored tokens untouched, because Save is not
        // called.
        if (result.Succeeded && result.Value is not null)
        {
            // Role, email, Pro flag, verification state and display name are stored next to the
            // tokens, so the session carries them without a further request.
            _store.Save(new AuthTokens
            {
                AccessToken = result.Value.AccessToken,
                RefreshToken = result.Value.RefreshToken,
                AccessExpires = result.Value.AccessExpires,
                Role = result.Value.Role,
                Email = result.Value.Email,
                IsPro = result.Value.IsPro,
                EmailVerified = result.Value.EmailVerified,
                DisplayName = result.Value.DisplayName
            });
        }
        return result;
    }
}
