using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

/// <summary>
/// Session state kept by TokenStore and serialized as JSON. Renaming a property changes its JSON
/// key, and sessions saved under the old name would load with a default value for it.
/// </summary>
public sealed class AuthTokens
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTimeOffset AccessExpires { get; set; }
    public string Role { get; set; } = "User";
    public bool IsPro { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool EmailVerified { get; set; }
}

/// <summary>Persists session tokens when Remember me is enabled.</summary>
public sealed class TokenStore
{
    private readonly string _path = Path.Combine(ApplicationPaths.Sessions, "tokens.bin");
    private readonly string _legacy = Path.Combine(ApplicationPaths.Sessions, "tokens.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
    /// <summary>
    /// Extra entropy that Protect and Unprotect must both use. Changing this string makes every
    /// saved tokens.bin unreadable, and Load would then return null.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("brivolin.Optimizer.session.v1");
    private bool _persist = true;
    private AuthTokens? _memory;

    /// <summary>
    /// Turning persistence off removes both files right away, but the copy in memory stays. The
    /// user stays signed in until the app exits.
    /// </summary>
    public void SetPersist(bool persist)
    {
        _persist = persist;
        if (!persist)
        {
            if (File.Exists(_path)) File.Delete(_path);
            if (File.Exists(_legacy)) File.Delete(_legacy);
        }
    }

    /// <summary>
    /// Once a session is cached in memory it is returned without touching disk, so later edits to
    /// the files are not seen. Any read, decrypt or parse failure returns null and caches nothing.
    /// </summary>
    public AuthTokens? Load()
    {
        if (_memory != null) return _memory;
        ApplicationPaths.EnsureCreated();
        try
        {
            if (File.Exists(_path))
            {
                var protectedBytes = File.ReadAllBytes(_path);
                var plain = System.Text.Encoding.UTF8.GetString(
                    System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                _memory = JsonSerializer.Deserialize<AuthTokens>(plain, Options);
                return _memory;
            }
            if (File.Exists(_legacy))
            {
                _memory = JsonSerializer.Deserialize<AuthTokens>(File.ReadAllText(_legacy), Options);
                // The legacy session is re-saved in encrypted form only while persistence is on.
                // Either way the plain JSON file is deleted afterwards, so it is never read a
                // second time.
                if (_memory != null && _persist) Save(_memory);
                if (File.Exists(_legacy)) File.Delete(_legacy);
                return _memory;
            }
        }
        catch { return null; }
        return null;
    }

    /// <summary>
    /// The in-memory copy is updated first, so the session stays usable even when persistence is
    /// off or the file write throws.
    /// </summary>
    public void Save(AuthTokens tokens)
    {
        _memory = tokens;
        ApplicationPaths.EnsureCreated();
        if (!_persist)
        {
            if (File.Exists(_path)) File.Delete(_path);
            if (File.Exists(_legacy)) File.Delete(_legacy);
            return;
        }
        var plain = JsonSerializer.Serialize(tokens, Options);
        var bytes = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plain), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The file is written before the legacy file is deleted. If this write throws, the legacy
        // file is left in place.
        File.WriteAllBytes(_path, bytes);
        if (File.Exists(_legacy)) File.Delete(_legacy);
    }

    public void Clear()
    {
        _memory = null;
        if (File.Exists(_path)) File.Delete(_path);
        if (File.Exists(_legacy)) File.Delete(_legacy);
    }
}

/// <summary>
/// Wraps HttpClient with bearer auth, a single retry after a token refresh, and exponential
/// back-off while the server cannot be reached.
/// </summary>
public sealed class BrivolinApiClient(HttpClient http, TokenStore tokens)
{
    private readonly HttpClient _http = http;
    private readonly TokenStore _tokens = tokens;
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    private int _failures;
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;
    private int _refreshing;

    public bool IsOffline { get; private set; }
    /// <summary>
    /// This reads from TokenStore on every access, but after the first successful load it is served
    /// from memory.
    /// </summary>
    public AuthTokens? Current => _tokens.Load();

    public event Action? SessionExpired;

    public string? BaseUrl => _http.BaseAddress?.ToString();

    /// <summary>
    /// A URL that fails to parse leaves the previous BaseAddress in place. Back-off and offline
    /// state are reset either way.
    /// </summary>
    public void UseBaseUrl(string baseUrl)
    {
        if (Uri.TryCreate(ApiOptions.Normalize(baseUrl), UriKind.Absolute, out var uri))
            _http.BaseAddress = uri;
        IsOffline = false;
        _failures = 0;
        _nextAttempt = DateTimeOffset.MinValue;
    }

    public Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        => SendAsync<T>(method, path, body, cancellationToken, allowRefresh: true, recordFailures: true);

    public async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool allowRefresh, bool recordFailures)
    {
        var anonymous = IsAnonymous(path);
        // During back-off the request is refused without any network I/O. Calls made with
        // recordFailures false skip this check.
        if (recordFailures && DateTimeOffset.UtcNow < _nextAttempt)
        {
            IsOffline = true;
            return ApiResult<T>.Unavailable("Unable to reach brivolin servers.");
        }

        try
        {
            using var request = new HttpRequestMessage(method, path);
            var currentSession = _tokens.Load();
            if (currentSession != null && !string.IsNullOrWhiteSpace(currentSession.AccessToken) && !anonymous)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentSession.AccessToken);
            if (body is not null) request.Content = JsonContent.Create(body);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // On a 401 the client refreshes once and then retries with allowRefresh false, so the
            // call cannot loop. SessionExpired fires only when a session existed before the call.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh && !anonymous)
            {
                if (await TryRefreshAsync(cancellationToken).ConfigureAwait(false))
                    return await SendAsync<T>(method, path, body, cancellationToken, allowRefresh: false, recordFailures).ConfigureAwait(false);
                if (currentSession != null) SessionExpired?.Invoke();
            }

            // An HTTP error status means the server was reached, but the failure count and offline
            // state are left unchanged here. Only a success resets them.
            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Fail((int)response.StatusCode, payload);

            _failures = 0;
            IsOffline = false;
            if (string.IsNullOrWhiteSpace(payload)) return ApiResult<T>.Ok(default);
            return ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(payload, _json));
        }
        catch (Exception)
        {
            IsOffline = true;
            if (recordFailures)
            {
                _failures++;
                // The delay doubles with each failure and is capped at 60 seconds, for example 2s,
                // 4s, 8s, then 60s from the sixth failure on.
                var delay = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, _failures)));
                _nextAttempt = DateTimeOffset.UtcNow + delay;
            }
            return ApiResult<T>.Unavailable("Unable to reach brivolin servers.");
        }
    }

    /// <summary>
    /// Unlike SendAsync, this attaches the token even for anonymous paths, does no refresh, and
    /// does not touch back-off.
    /// </summary>
    public async Task<ApiResult<byte[]>> DownloadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            var tokens = _tokens.Load();
            if (tokens != null && !string.IsNullOrWhiteSpace(tokens.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return ApiResult<byte[]>.Fail((int)response.StatusCode, System.Text.Encoding.UTF8.GetString(bytes));
            return ApiResult<byte[]>.Ok(bytes);
        }
        catch (Exception)
        {
            return ApiResult<byte[]>.Unavailable("Unable to reach brivolin servers.");
        }
    }

    public async Task<ApiResult<T>> SendFileAsync<T>(string path, string field, byte[] bytes, string fileName, string contentType, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            var tokens = _tokens.Load();
            if (tokens != null && !string.IsNullOrWhiteSpace(tokens.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            form.Add(file, field, fileName);
            request.Content = form;
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Fail((int)response.StatusCode, payload);
            if (string.IsNullOrWhiteSpace(payload)) return ApiResult<T>.Ok(default);
            return ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(payload, _json));
        }
        catch (Exception)
        {
            return ApiResult<T>.Unavailable("Unable to reach brivolin servers.");
        }
    }

    /// <summary>
    /// Lets a manual Retry bypass the back-off window straight away.
    /// </summary>
    public void ClearBackoff()
    {
        _failures = 0;
        _nextAttempt = DateTimeOffset.MinValue;
        IsOffline = false;
    }

    private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
    {
        var tokens = _tokens.Load();
        if (tokens == null || string.IsNullOrWhiteSpace(tokens.RefreshToken)) return false;
        // Only one refresh runs at a time. A concurrent caller gets false at once rather than
        // waiting, so its request fails with 401 and may raise SessionExpired.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/refresh");
            request.Content = JsonContent.Create(new RefreshRequest(tokens.RefreshToken));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;
            var refreshed = JsonSerializer.Deserialize<RefreshResponse>(payload, _json);
            if (refreshed is null || string.IsNullOrWhiteSpace(refreshed.AccessToken)) return false;
            tokens.AccessToken = refreshed.AccessToken;
            tokens.RefreshToken = refreshed.RefreshToken;
            tokens.AccessExpires = refreshed.AccessExpires;
            // The token object from Load is changed in place, so the cached session already holds
            // the new values before Save writes them to disk.
            _tokens.Save(tokens);
            return true;
        }
        catch { return false; }
        finally { Interlocked.Exchange(ref _refreshing, 0); }
    }

    /// <summary>
    /// Paths that must never carry a bearer token or trigger a refresh. A leading slash is ignored
    /// and matching is case-insensitive. Crosshair preview paths match only when they start with
    /// "api/crosshairs/" and also contain "/preview".
    /// </summary>
    private static bool IsAnonymous(string path)
    {
        var normalized = path.TrimStart('/');
        return normalized.StartsWith("api/auth/login", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/register", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/google", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/discord", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/forgot", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/reset", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/verify", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/resend", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/refresh", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/change-email", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/logout", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/auth/admin-login", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/offers/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/announcements", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/config", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/billing/plans", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/app/shell", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/donations/leaders", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("api/crosshairs", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("api/crosshairs/", StringComparison.OrdinalIgnoreCase) && normalized.Contains("/preview", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("health", StringComparison.OrdinalIgnoreCase);
    }
}
