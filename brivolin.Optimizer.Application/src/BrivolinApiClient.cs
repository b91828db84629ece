/*
 * Keeps a signed-in session and sends server calls built on it. TokenStore holds the session in
 * memory and, while persistence is on, writes it to disk encrypted with Windows DPAPI for the
 * current user, moving any older plain JSON file over to that form. BrivolinApiClient joins each
 * path to its own base address and attaches the stored bearer. On a 401 it refreshes the token
 * once and retries. Network failures feed an exponential back-off that marks the client offline.
 * BillingClient maps server endpoints to single calls on that client, and the classes at the end
 * are reply shapes those calls bind to.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Application;

/// <summary>
/// Session record that TokenStore caches and serializes as JSON. A refresh rewrites only the three
/// token fields, so role, plan flag, email, name and verification keep whatever they held when the
/// session was stored. Role starts as User and the strings start empty, so JSON missing a field
/// leaves these defaults rather than null.
/// </summary>
public sealed class AuthTokens
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    /// <summary>
    /// Stays at DateTimeOffset's default, its minimum value, until set. TryRefreshAsync copies the
    /// new expiry from the refresh reply into it.
    /// </summary>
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
    /// <summary>
    /// Encrypted file that Save writes and that Load reads first. It sits in the same sessions
    /// folder as the plain JSON file it replaces.
    /// </summary>
    private readonly string _path = Path.Combine(ApplicationPaths.Sessions, "tokens.bin");
    /// <summary>
    /// Older plain-text form. Load still reads it once, rewrites it encrypted when persistence is
    /// on, and then deletes it. Save, SetPersist(false) and Clear also delete it.
    /// </summary>
    private readonly string _legacy = Path.Combine(ApplicationPaths.Sessions, "tokens.json");
    /// <summary>
    /// Default property naming and case-sensitive matching. This round-trips because the same
    /// options write and read the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect, and the two must match. Changing these
    /// bytes makes every file saved earlier fail to decrypt, and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("brivolin.Optimizer.session.v1");
    /// <summary>
    /// Not stored anywhere, so each new TokenStore persists until SetPersist(false) is called.
    /// </summary>
    private bool _persist = true;
    /// <summary>
    /// Cached session. Load hands out this same instance, so a caller that edits its fields, as
    /// TryRefreshAsync does, changes what later Load calls return even before Save.
    /// </summary>
    private AuthTokens? _memory;

    /// <summary>
    /// Turning persistence off deletes both files at once but keeps the in-memory session, so the
    /// user stays signed in until the process ends or Clear runs. Turning it back on writes nothing
    /// until the next Save.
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

    public AuthTokens? Load()
    {
        // Once a session is cached the disk is not read again, so a file written later by another
        // process is not seen.
        if (_memory != null) return _memory;
        ApplicationPaths.EnsureCreated();
        try
        {
            if (File.Exists(_path))
            {
                var protectedBytes = File.ReadAllBytes(_path);
                // Unprotect throws when the file was made under another Windows account, is
                // damaged or was written with other entropy. The catch below turns that into null
                // and leaves _memory empty, so the next Load tries the file again.
                var plain = System.Text.Encoding.UTF8.GetString(
                    System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                _memory = JsonSerializer.Deserialize<AuthTokens>(plain, Options);
                return _memory;
            }
            if (File.Exists(_legacy))
            {
                // The legacy file is plain JSON read with the same options as the encrypted
                // payload.
                _memory = JsonSerializer.Deserialize<AuthTokens>(File.ReadAllText(_legacy), Options);
                // Save rewrites it as the encrypted file. When persistence is off nothing is
                // written and the session lives in memory only.
                if (_memory != null && _persist) Save(_memory);
                // Deleted whether or not the migration wrote anything, so the plain copy does not
                // outlive its first read.
                if (File.Exists(_legacy)) File.Delete(_legacy);
                return _memory;
            }
        }
        catch { return null; }
        return null;
    }

    /// <summary>
    /// The in-memory copy is replaced first, so the new session is in use even when persistence is
    /// off or the write below throws. Exceptions from encryption or the file write reach the
    /// caller.
    /// </summary>
    public void Save(AuthTokens tokens)
    {
        _memory = tokens;
        ApplicationPaths.EnsureCreated();
        // With persistence off both files go, so a later process cannot load an older saved
        // session.
        if (!_persist)
        {
            if (File.Exists(_path)) File.Delete(_path);
            if (File.Exists(_legacy)) File.Delete(_legacy);
            return;
        }
        // The JSON is encrypted for the current user with the fixed entropy, and the whole file is
        // overwritten.
        var plain = JsonSerializer.Serialize(tokens, Options);
        var bytes = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plain), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, bytes);
        if (File.Exists(_legacy)) File.Delete(_legacy);
    }

    /// <summary>
    /// Drops the cached session and both files. The persistence choice stays as it was for the next
    /// Save.
    /// </summary>
    public void Clear()
    {
        _memory = null;
        if (File.Exists(_path)) File.Delete(_path);
        if (File.Exists(_legacy)) File.Delete(_legacy);
    }
}

/// <summary>
/// One HttpClient and one TokenStore serve all calls. The failure count, retry time and offline
/// flag are plain fields updated by whichever call finishes. Only the token refresh is serialized,
/// by a semaphore.
/// </summary>
public sealed class BrivolinApiClient(HttpClient http, TokenStore tokens)
{
    private readonly HttpClient _http = http;
    private readonly TokenStore _tokens = tokens;
    /// <summary>
    /// Case-insensitive so camelCase replies bind to PascalCase properties. It is used for replies
    /// only; request bodies go through JsonContent's own defaults.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Consecutive network failures since the last success or reset. This count sets the back-off
    /// length.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Until this time, calls that record failures are refused locally. MinValue means no back-off
    /// is active.
    /// </summary>
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Single-slot gate, so at most one token refresh runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    // HttpClient.BaseAddress can't change once a request was sent, so requests are made absolute here.
    private Uri? _baseAddress = http.BaseAddress;

    /// <summary>
    /// Set when a request throws or is refused during back-off. Cleared by a successful SendAsync
    /// reply, UseBaseUrl or ClearBackoff. A non-success HTTP status leaves it unchanged.
    /// </summary>
    public bool IsOffline { get; private set; }
    /// <summary>
    /// Reads through TokenStore.Load, so it is the cached session object itself and may trigger the
    /// first disk read.
    /// </summary>
    public AuthTokens? Current => _tokens.Load();

    /// <summary>
    /// Raised when a 401 on an authenticated SendAsync call could not be cured by a refresh while a
    /// session was loaded. Because of ConfigureAwait(false), handlers may run on a thread-pool
    /// thread rather than the caller's.
    /// </summary>
    public event Action? SessionExpired;

    /// <summary>
    /// Null until a base address was given at construction or through UseBaseUrl.
    /// </summary>
    public string? BaseUrl => _baseAddress?.ToString();

    /// <summary>
    /// Switching servers also wipes the offline flag and back-off, since failures counted against
    /// one address say nothing about another. A string that does not form an absolute URI after
    /// ApiOptions.Normalize keeps the old base, but still clears that state.
    /// </summary>
    public void UseBaseUrl(string baseUrl)
    {
        if (Uri.TryCreate(ApiOptions.Normalize(baseUrl), UriKind.Absolute, out var uri))
            _baseAddress = uri;
        IsOffline = false;
        _failures = 0;
        _nextAttempt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Default overload: bearer, one refresh on 401 and back-off all apply.
    /// </summary>
    public Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        => SendAsync<T>(method, path, body, cancellationToken, allowRefresh: true, recordFailures: true);

    /// <summary>
    /// auth false sends no bearer and does no refresh, as for the anonymous paths below.
    /// </summary>
    public async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken, bool allowRefresh = true, bool recordFailures = true, bool auth = true)
    {
        // A call is anonymous either by the auth flag or by path prefix. It carries no bearer and
        // never refreshes, even when a session exists.
        var anonymous = !auth || IsAnonymous(path);
        // While back-off runs, calls that record failures fail at once without touching the
        // network. Calls made with recordFailures false skip this check and still go out.
        if (recordFailures && DateTimeOffset.UtcNow < _nextAttempt)
        {
            IsOffline = true;
            return ApiResult<T>.Unavailable("Unable to reach brivolin servers.");
        }

        try
        {
            // Url joins the path to this client's own base address, not to HttpClient.BaseAddress.
            using var request = new HttpRequestMessage(method, Url(path));
            var currentSession = _tokens.Load();
            // The token actually sent is remembered, so TryRefreshAsync can tell whether another
            // call already replaced it.
            var sentToken = currentSession?.AccessToken;
            if (currentSession != null && !string.IsNullOrWhiteSpace(currentSession.AccessToken) && !anonymous)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentSession.AccessToken);
            // A null body sends no content. An empty anonymous object still sends a JSON {} body.
            if (body is not null) request.Content = JsonContent.Create(body);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read for every status, so a failed result can carry the server's text.
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Only the first attempt may refresh. The retry passes allowRefresh false, so a second
            // 401 comes back as a plain failure without another refresh or SessionExpired.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && allowRefresh && !anonymous)
            {
                if (await TryRefreshAsync(sentToken, cancellationToken).ConfigureAwait(false))
                    return await SendAsync<T>(method, path, body, cancellationToken, allowRefresh: false, recordFailures).ConfigureAwait(false);
                // The refresh failed. Listeners hear of it only if a session was loaded, and the
                // 401 then falls through to the failure return below.
                if (currentSession != null) SessionExpired?.Invoke();
            }

            // HTTP errors, 401 included, return the status and body. They are not counted as
            // network failures, and they do not reset the count.
            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Fail((int)response.StatusCode, payload);

            // Any successful reply resets the back-off count and the offline flag.
            _failures = 0;
            IsOffline = false;
            // An empty or whitespace body, as from a 204, yields Ok with default, which is null
            // for reference types.
            if (string.IsNullOrWhiteSpace(payload)) return ApiResult<T>.Ok(default);
            // A body that is not valid JSON for T throws here and lands in the general catch. It
            // is then reported as unreachable and counted toward back-off.
            return ApiResult<T>.Ok(JsonSerializer.Deserialize<T>(payload, _json));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller cancelled: the server was not found unreachable, so the offline state
            // and back-off stay as they are.
            return ApiResult<T>.Unavailable("Request cancelled.");
        }
        catch (Exception)
        {
            // Any other exception marks the client offline, even when recordFailures is false.
            // That includes network errors, deserialization errors, and an HttpClient timeout,
            // whose cancellation the caller's token did not request.
            IsOffline = true;
            if (recordFailures)
            {
                _failures++;
                // The delay doubles per failure and is capped at 60 seconds. For example, failures
                // 1, 2 and 5 give 2, 4 and 32 seconds; from the sixth failure, 2^6 = 64 is capped
                // to 60.
                var delay = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, _failures)));
                _nextAttempt = DateTimeOffset.UtcNow + delay;
            }
            return ApiResult<T>.Unavailable("Unable to reach brivolin servers.");
        }
    }

    /// <summary>
    /// Fetches raw bytes for exports, previews and the health probe. It attaches the bearer
    /// whenever a session has one, ignoring the anonymous path list. It does no refresh, back-off
    /// check or offline bookkeeping.
    /// </summary>
    public async Task<ApiResult<byte[]>> DownloadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url(path));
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
            // Every exception, caller cancellation included, becomes Unavailable here and leaves
            // IsOffline and the back-off untouched.
            return ApiResult<byte[]>.Unavailable("Unable to reach brivolin servers.");
        }
    }

    /// <summary>
    /// Uploads one file as multipart form data under the given field and file name. Like
    /// DownloadAsync, it sends the stored bearer if any and has no refresh or back-off handling,
    /// but it parses a JSON reply as SendAsync does.
    /// </summary>
    public async Task<ApiResult<T>> SendFileAsync<T>(string path, string field, byte[] bytes, string fileName, string contentType, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Url(path));
            var tokens = _tokens.Load();
            if (tokens != null && !string.IsNullOrWhiteSpace(tokens.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(bytes);
            // An invalid content type string throws from the header constructor, so the call ends
            // in Unavailable instead of reaching the server.
            file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            form.Add(file, field, fileName);
            // The form belongs to its using declaration and is disposed when the method returns,
            // after the response has been read.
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
    /// Same reset UseBaseUrl performs, with the base address left unchanged. The next call that
    /// records failures goes to the network at once.
    /// </summary>
    public void ClearBackoff()
    {
        _failures = 0;
        _nextAttempt = DateTimeOffset.MinValue;
        IsOffline = false;
    }

    /// <summary>
    /// With no base, the path is used as given, relative or absolute. With a base, standard URI
    /// joining applies: a base path ending in a slash keeps that path and appends the relative
    /// path. A path starting with a slash replaces the base's path instead.
    /// </summary>
    private Uri Url(string path) => _baseAddress is null ? new Uri(path, UriKind.RelativeOrAbsolute) : new Uri(_baseAddress, path);

    /// <summary>
    /// Returns true when the caller should retry: either another call's refresh already replaced
    /// the refused token, or this call exchanged the refresh token for new tokens and saved them.
    /// Returns false when there is no refresh token, the reply fails or is empty, or any exception
    /// occurs inside the gate. Cancellation while waiting for the gate is thrown out to SendAsync
    /// instead.
    /// </summary>
    private async Task<bool> TryRefreshAsync(string? refusedToken, CancellationToken cancellationToken)
    {
        // Only one refresh runs at a time. A caller that finds one running waits for it; when that
        // refresh replaced the token its request was refused with, it retries with the new one.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var tokens = _tokens.Load();
            // Without a session or a refresh token there is nothing to exchange, so SendAsync
            // treats the 401 as final.
            if (tokens == null || string.IsNullOrWhiteSpace(tokens.RefreshToken)) return false;
            // The cached access token differs from the refused one, so a refresh finished while
            // this call waited. Retrying with the stored token avoids spending the refresh token a
            // second time.
            if (tokens.AccessToken != refusedToken) return true;
            // Sent straight through HttpClient rather than SendAsync, so the refresh carries no
            // bearer, cannot recurse and does not touch the back-off.
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("api/auth/refresh"));
            request.Content = JsonContent.Create(new RefreshRequest(tokens.RefreshToken));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;
            var refreshed = JsonSerializer.Deserialize<RefreshResponse>(payload, _json);
            if (refreshed is null || string.IsNullOrWhiteSpace(refreshed.AccessToken)) return false;
            // The cached session object is edited in place, so other callers see the new tokens
            // before Save persists them.
            tokens.AccessToken = refreshed.AccessToken;
            tokens.RefreshToken = refreshed.RefreshToken;
            tokens.AccessExpires = refreshed.AccessExpires;
            // Save writes to disk only while persistence is on; otherwise the new tokens live in
            // memory alone.
            _tokens.Save(tokens);
            return true;
        }
        catch { return false; }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Leading slashes are dropped, and prefixes match ordinally and case-insensitively, so query
    /// strings and longer names with the same start also match. Because &amp;&amp; binds tighter
    /// than ||, api/crosshairs matches only as the whole path or as a sub-path containing /preview.
    /// api/offers needs its trailing slash. For example, /API/Config?x=1 is anonymous, while
    /// api/crosshairs/{id}/asset is not.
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

/// <summary>
/// Each method fixes the verb, path and body, and BrivolinApiClient supplies bearer, refresh,
/// back-off and reply parsing. Text values are escaped with Uri.EscapeDataString before they join a
/// path or query. Guids and ints are formatted directly.
/// </summary>
public sealed class BillingClient
{
    private readonly BrivolinApiClient _api;

    public BillingClient(BrivolinApiClient api) => _api = api;

    public Task<ApiResult<PayPalAdminSettings>> GetPayPalAsync(CancellationToken ct) =>
        _api.SendAsync<PayPalAdminSettings>(HttpMethod.Get, "api/admin/payments/paypal", null, ct);

    public Task<ApiResult<PayPalAdminSettings>> SavePayPalAsync(object body, CancellationToken ct) =>
        _api.SendAsync<PayPalAdminSettings>(HttpMethod.Put, "api/admin/payments/paypal", body, ct);

    public Task<ApiResult<PayPalTestResult>> TestPayPalAsync(CancellationToken ct) =>
        _api.SendAsync<PayPalTestResult>(HttpMethod.Post, "api/admin/payments/paypal/test", new { }, ct);

    public Task<ApiResult<PayPalValidateResult>> ValidatePayPalAsync(CancellationToken ct) =>
        _api.SendAsync<PayPalValidateResult>(HttpMethod.Post, "api/admin/payments/paypal/validate", new { }, ct);

    public Task<ApiResult<PayPalAdminSettings>> SwitchEnvironmentAsync(string environment, bool confirm, CancellationToken ct) =>
        _api.SendAsync<PayPalAdminSettings>(HttpMethod.Post, "api/admin/payments/paypal/environment",
            new { environment, confirm }, ct);

    public Task<ApiResult<List<BillingPlanDto>>> AdminPlansAsync(CancellationToken ct) =>
        _api.SendAsync<List<BillingPlanDto>>(HttpMethod.Get, "api/admin/payments/plans", null, ct);

    /// <summary>
    /// create chooses between a POST to the collection and a PUT addressed by the plan's own Id.
    /// </summary>
    public Task<ApiResult<BillingPlanDto>> SavePlanAsync(BillingPlanDto plan, bool create, CancellationToken ct) =>
        create
            ? _api.SendAsync<BillingPlanDto>(HttpMethod.Post, "api/admin/payments/plans", plan, ct)
            : _api.SendAsync<BillingPlanDto>(HttpMethod.Put, $"api/admin/payments/plans/{plan.Id}", plan, ct);

    public Task<ApiResult<BillingPlanDto>> SyncPlanAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<BillingPlanDto>(HttpMethod.Post, $"api/admin/payments/plans/{id}/sync-paypal", new { }, ct);

    public Task<ApiResult<List<BillingPlanDto>>> PublicPlansAsync(CancellationToken ct) =>
        _api.SendAsync<List<BillingPlanDto>>(HttpMethod.Get, "api/billing/plans", null, ct);

    public Task<ApiResult<UserSubscriptionDto>> MySubscriptionAsync(CancellationToken ct) =>
        _api.SendAsync<UserSubscriptionDto>(HttpMethod.Get, "api/billing/subscription", null, ct);

    public Task<ApiResult<SubscribeResult>> SubscribeAsync(Guid offerId, CancellationToken ct) =>
        _api.SendAsync<SubscribeResult>(HttpMethod.Post, "api/billing/subscribe", new { offerId }, ct);

    /// <summary>
    /// The order id is escaped, so characters such as slashes cannot change the path.
    /// </summary>
    public Task<ApiResult<CheckoutStatusDto>> CheckoutStatusAsync(string paypalOrderId, CancellationToken ct) =>
        _api.SendAsync<CheckoutStatusDto>(HttpMethod.Get,
            "api/billing/checkout/" + Uri.EscapeDataString(paypalOrderId), null, ct);

    /// <summary>
    /// Anonymous by path and sent with recordFailures false. It goes out even during back-off, and
    /// its network failures do not lengthen the back-off, though they still set IsOffline.
    /// </summary>
    public Task<ApiResult<OfferDto>> CurrentOfferAsync(CancellationToken ct) =>
        _api.SendAsync<OfferDto>(HttpMethod.Get, "api/offers/current", null, ct, true, false);

    public Task<ApiResult<AdminOverviewDto>> AdminOverviewAsync(CancellationToken ct) =>
        _api.SendAsync<AdminOverviewDto>(HttpMethod.Get, "api/admin/workspace/overview", null, ct);

    /// <summary>
    /// Requests page 1 with 80 rows per page. Null filters become All, Newest or empty before
    /// escaping, so every query key is present.
    /// </summary>
    public Task<ApiResult<AdminLogPage>> AdminLogsAsync(string? q, string level, string sort, CancellationToken ct,
        string? category = null, string? actor = null, string? action = null) =>
        _api.SendAsync<AdminLogPage>(HttpMethod.Get,
            $"api/admin/logs?q={Uri.EscapeDataString(q ?? "")}&level={Uri.EscapeDataString(level ?? "All")}&sort={Uri.EscapeDataString(sort ?? "Newest")}&category={Uri.EscapeDataString(category ?? "All")}&actor={Uri.EscapeDataString(actor ?? "All")}&action={Uri.EscapeDataString(action ?? "")}&page=1&pageSize=80", null, ct);

    /// <summary>
    /// Goes through DownloadAsync, so the export comes back as raw bytes. A null format falls back
    /// to json.
    /// </summary>
    public Task<ApiResult<byte[]>> ExportLogsAsync(string format, string? q, string level, CancellationToken ct) =>
        _api.DownloadAsync($"api/admin/logs/export?format={Uri.EscapeDataString(format ?? "json")}&q={Uri.EscapeDataString(q ?? "")}&level={Uri.EscapeDataString(level ?? "All")}", ct);

    /// <summary>
    /// Page and size are inserted as given, with no range check. Text filters default as in
    /// AdminLogsAsync.
    /// </summary>
    public Task<ApiResult<AdminUserPage>> AdminUsersAsync(CancellationToken ct, string? q = null, string? filter = null,
        string? sort = null, int page = 1, int pageSize = 50) =>
        _api.SendAsync<AdminUserPage>(HttpMethod.Get,
            $"api/admin/users?q={Uri.EscapeDataString(q ?? "")}&filter={Uri.EscapeDataString(filter ?? "All")}&sort={Uri.EscapeDataString(sort ?? "Newest")}&page={page}&pageSize={pageSize}", null, ct);

    public Task<ApiResult<AdminUserDetail>> AdminUserAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<AdminUserDetail>(HttpMethod.Get, $"api/admin/users/{id}", null, ct);

    public Task<ApiResult<object>> AdminUserStatusAsync(Guid id, string status, CancellationToken ct, string? reason = null) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/status", new { status, reason }, ct);

    /// <summary>
    /// Email delivery is always requested; only forceNext is left to the caller.
    /// </summary>
    public Task<ApiResult<object>> AdminResetPasswordAsync(Guid id, bool forceNext, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/reset-password", new { forceNext, sendEmail = true }, ct);

    public Task<ApiResult<object>> AdminPremiumAsync(Guid id, bool grant, int days, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/premium", new { grant, days }, ct);

    public Task<ApiResult<object>> AdminRevokeSessionsAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/sessions/revoke", new { }, ct);

    public Task<ApiResult<object>> AdminResendVerifyAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/resend-verify", new { }, ct);

    public Task<ApiResult<object>> AdminForceVerifyAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/verify", new { }, ct);

    /// <summary>
    /// The status query is left off entirely when the value is null or whitespace.
    /// </summary>
    public Task<ApiResult<List<AdminSubRow>>> AdminSubscriptionsAsync(CancellationToken ct, string? status = null) =>
        _api.SendAsync<List<AdminSubRow>>(HttpMethod.Get,
            "api/admin/subscriptions" + (string.IsNullOrWhiteSpace(status) ? "" : "?status=" + Uri.EscapeDataString(status)), null, ct);

    public Task<ApiResult<object>> ExtendSubscriptionAsync(Guid id, int days, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/extend", new { days }, ct);

    public Task<ApiResult<object>> ChangeSubscriptionPlanAsync(Guid id, string plan, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/plan", new { plan }, ct);

    public Task<ApiResult<object>> CancelSubscriptionAdminAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/cancel", new { }, ct);

    public Task<ApiResult<object>> AdminSubscriptionActionAsync(Guid userId, object body, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{userId}/subscription", body, ct);

    public Task<ApiResult<object>> AdminChangeRoleAsync(Guid id, string role, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/users/{id}/role", new { role }, ct);

    public Task<ApiResult<object>> RevokeSubscriptionAdminAsync(Guid id, CancellationToken ct, string? reason = null) =>
        _api.SendAsync<object>(HttpMethod.Post, $"api/admin/subscriptions/{id}/revoke", new { reason }, ct);

    public Task<ApiResult<List<AdminPaymentRow>>> AdminPaymentsAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminPaymentRow>>(HttpMethod.Get, "api/admin/payments/transactions", null, ct);

    public Task<ApiResult<List<OfferDto>>> AdminOffersAsync(CancellationToken ct) =>
        _api.SendAsync<List<OfferDto>>(HttpMethod.Get, "api/admin/offers", null, ct);

    /// <summary>
    /// Same create or update split as SavePlanAsync, addressed by the offer's Id.
    /// </summary>
    public Task<ApiResult<OfferDto>> SaveOfferAsync(OfferDto offer, bool create, CancellationToken ct = default) =>
        create ? _api.SendAsync<OfferDto>(HttpMethod.Post, "api/admin/offers", offer, ct)
               : _api.SendAsync<OfferDto>(HttpMethod.Put, $"api/admin/offers/{offer.Id}", offer, ct);

    public Task<ApiResult<OfferDto>> DuplicateOfferAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<OfferDto>(HttpMethod.Post, $"api/admin/offers/{id}/duplicate", new { }, ct);

    public Task<ApiResult<OfferDto>> DisableOfferAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<OfferDto>(HttpMethod.Post, $"api/admin/offers/{id}/disable", new { }, ct);

    public Task<ApiResult<List<EmailTemplateDto>>> EmailTemplatesAsync(CancellationToken ct) =>
        _api.SendAsync<List<EmailTemplateDto>>(HttpMethod.Get, "api/admin/email/templates", null, ct);

    /// <summary>
    /// The template key selects the path, and the whole template is the body.
    /// </summary>
    public Task<ApiResult<EmailTemplateDto>> SaveEmailTemplateAsync(EmailTemplateDto tpl, CancellationToken ct) =>
        _api.SendAsync<EmailTemplateDto>(HttpMethod.Put, "api/admin/email/templates/" + Uri.EscapeDataString(tpl.Key), tpl, ct);

    public Task<ApiResult<object>> CancelAsync(CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/billing/cancel", new { }, ct);

    public Task<ApiResult<object>> SyncAsync(CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/billing/sync", new { }, ct);

    // ---- Admin Mail -----------------

    public Task<ApiResult<MailAdminDto>> GetMailAsync(CancellationToken ct) =>
        _api.SendAsync<MailAdminDto>(HttpMethod.Get, "api/admin/mail", null, ct);

    public Task<ApiResult<MailAdminDto>> SaveMailAsync(object body, CancellationToken ct) =>
        _api.SendAsync<MailAdminDto>(HttpMethod.Put, "api/admin/mail", body, ct);

    public Task<ApiResult<MailTestResult>> TestMailAsync(CancellationToken ct) =>
        _api.SendAsync<MailTestResult>(HttpMethod.Post, "api/admin/mail/test", new { }, ct);

    public Task<ApiResult<MailAdminDto>> ConnectGmailAsync(string? code, string? verifier, string? redirectUri, CancellationToken ct) =>
        _api.SendAsync<MailAdminDto>(HttpMethod.Post, "api/admin/mail/google",
            new { code, verifier, redirectUri }, ct);

    public Task<ApiResult<GmailCodeResult>> LatestGmailCodeAsync(CancellationToken ct) =>
        _api.SendAsync<GmailCodeResult>(HttpMethod.Get, "api/admin/mail/latest-code", null, ct);

    public Task<ApiResult<AdminStatusDto>> AdminStatusAsync(CancellationToken ct) =>
        _api.SendAsync<AdminStatusDto>(HttpMethod.Get, "api/admin/status", null, ct);

    public Task<ApiResult<List<AdminSearchHit>>> AdminSearchAsync(string q, CancellationToken ct) =>
        _api.SendAsync<List<AdminSearchHit>>(HttpMethod.Get, "api/admin/search?q=" + Uri.EscapeDataString(q ?? ""), null, ct);

    public Task<ApiResult<List<AdminSettingDto>>> AdminSettingsAsync(string? group, CancellationToken ct) =>
        _api.SendAsync<List<AdminSettingDto>>(HttpMethod.Get,
            "api/admin/settings?group=" + Uri.EscapeDataString(group ?? "ALL"), null, ct);

    public Task<ApiResult<AdminSettingDto>> SaveAdminSettingAsync(string key, string value, string? confirm, CancellationToken ct) =>
        _api.SendAsync<AdminSettingDto>(HttpMethod.Put, "api/admin/settings/" + Uri.EscapeDataString(key), new { value, confirm }, ct);

    public Task<ApiResult<AdminSettingDto>> ResetAdminSettingAsync(string key, CancellationToken ct) =>
        _api.SendAsync<AdminSettingDto>(HttpMethod.Post, "api/admin/settings/" + Uri.EscapeDataString(key) + "/reset", new { }, ct);

    public Task<ApiResult<List<AdminContentDto>>> AdminContentAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminContentDto>>(HttpMethod.Get, "api/admin/content", null, ct);

    public Task<ApiResult<object>> SaveAdminContentAsync(string key, string value, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Put, "api/admin/content/" + Uri.EscapeDataString(key), new { value }, ct);

    public Task<ApiResult<List<AdminFlagDto>>> AdminFlagsAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminFlagDto>>(HttpMethod.Get, "api/admin/flags", null, ct);

    /// <summary>
    /// The key selects the flag in the path. Only enabled, description and the two schedule times
    /// are sent.
    /// </summary>
    public Task<ApiResult<object>> SaveAdminFlagAsync(AdminFlagDto flag, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Put, "api/admin/flags/" + Uri.EscapeDataString(flag.Key) + "/schedule",
            new { enabled = flag.Enabled, description = flag.Description, scheduleStart = flag.ScheduleStart, scheduleEnd = flag.ScheduleEnd }, ct);

    public Task<ApiResult<List<Announcement>>> AdminAnnouncementsAsync(CancellationToken ct) =>
        _api.SendAsync<List<Announcement>>(HttpMethod.Get, "api/admin/announcements/manage", null, ct);

    public Task<ApiResult<Announcement>> CreateAnnouncementAsync(Announcement body, CancellationToken ct) =>
        _api.SendAsync<Announcement>(HttpMethod.Post, "api/admin/announcements", body, ct);

    public Task<ApiResult<Announcement>> SaveAnnouncementAsync(Announcement body, CancellationToken ct) =>
        _api.SendAsync<Announcement>(HttpMethod.Put, $"api/admin/announcements/{body.Id}", body, ct);

    public Task<ApiResult<object>> DeleteAnnouncementAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Delete, $"api/admin/announcements/{id}", null, ct);

    public Task<ApiResult<List<AdminNoticeDto>>> AdminNoticesAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminNoticeDto>>(HttpMethod.Get, "api/admin/notices", null, ct);

    public Task<ApiResult<AdminNoticeDto>> CreateNoticeAsync(AdminNoticeDto body, CancellationToken ct) =>
        _api.SendAsync<AdminNoticeDto>(HttpMethod.Post, "api/admin/notices", body, ct);

    public Task<ApiResult<List<AdminCatalogTweak>>> AdminCatalogAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminCatalogTweak>>(HttpMethod.Get, "api/admin/optimizers", null, ct);

    public Task<ApiResult<AdminCatalogTweak>> SaveCatalogTweakAsync(AdminCatalogTweak row, CancellationToken ct) =>
        _api.SendAsync<AdminCatalogTweak>(HttpMethod.Put, "api/admin/optimizers/" + Uri.EscapeDataString(row.OptimizerId), row, ct);

    public Task<ApiResult<List<AdminFreePoolRow>>> AdminFreePoolAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminFreePoolRow>>(HttpMethod.Get, "api/admin/free-pool", null, ct);

    public Task<ApiResult<AdminFreePoolRow>> SaveFreePoolAsync(string id, bool eligible, CancellationToken ct) =>
        _api.SendAsync<AdminFreePoolRow>(HttpMethod.Put, "api/admin/free-pool/" + Uri.EscapeDataString(id), new { eligible }, ct);

    public Task<ApiResult<List<AdminFreePoolRow>>> RandomizeFreePoolAsync(int count, CancellationToken ct) =>
        _api.SendAsync<List<AdminFreePoolRow>>(HttpMethod.Post, "api/admin/free-pool/randomize", new { count }, ct);

    public Task<ApiResult<List<AdminCategoryDto>>> AdminCategoriesAsync(CancellationToken ct) =>
        _api.SendAsync<List<AdminCategoryDto>>(HttpMethod.Get, "api/admin/categories", null, ct);

    public Task<ApiResult<AdminCategoryDto>> SaveCategoryAsync(AdminCategoryDto row, CancellationToken ct) =>
        _api.SendAsync<AdminCategoryDto>(HttpMethod.Put, "api/admin/categories/" + Uri.EscapeDataString(row.Key), row, ct);

    public Task<ApiResult<AdminCategoryDto>> CreateCategoryAsync(string key, string name, string description, CancellationToken ct) =>
        _api.SendAsync<AdminCategoryDto>(HttpMethod.Post, "api/admin/categories", new { key, name, description }, ct);

    public Task<ApiResult<object>> BulkCatalogAsync(string action, IEnumerable<string> ids, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/admin/optimizers/bulk", new { action, ids }, ct);

    public Task<ApiResult<List<ConfigSnapshotDto>>> SnapshotsAsync(string type, string id, CancellationToken ct) =>
        _api.SendAsync<List<ConfigSnapshotDto>>(HttpMethod.Get,
            "api/admin/snapshots/" + Uri.EscapeDataString(type) + "/" + Uri.EscapeDataString(id), null, ct);

    /// <summary>
    /// Guid.ToString gives the same hyphenated form that the interpolated Guids elsewhere produce.
    /// </summary>
    public Task<ApiResult<object>> RestoreSnapshotAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/admin/snapshots/" + id.ToString() + "/restore", new { }, ct);

    public Task<ApiResult<List<AdminNoteDto>>> UserNotesAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<List<AdminNoteDto>>(HttpMethod.Get, $"api/admin/users/{id}/notes", null, ct);

    public Task<ApiResult<AdminNoteDto>> AddUserNoteAsync(Guid id, string body, CancellationToken ct) =>
        _api.SendAsync<AdminNoteDto>(HttpMethod.Post, $"api/admin/users/{id}/notes", new { body }, ct);

    public Task<ApiResult<EmailPreviewDto>> PreviewEmailAsync(string key, CancellationToken ct) =>
        _api.SendAsync<EmailPreviewDto>(HttpMethod.Post, "api/admin/email/templates/" + Uri.EscapeDataString(key) + "/preview", new { }, ct);

    public Task<ApiResult<MailTestResult>> TestEmailTemplateAsync(string key, CancellationToken ct) =>
        _api.SendAsync<MailTestResult>(HttpMethod.Post, "api/admin/email/templates/" + Uri.EscapeDataString(key) + "/test", new { }, ct);

    /// <summary>
    /// Same call settings as CurrentOfferAsync: an anonymous path and no effect on back-off.
    /// </summary>
    public Task<ApiResult<AppShellDto>> AppShellAsync(CancellationToken ct) =>
        _api.SendAsync<AppShellDto>(HttpMethod.Get, "api/app/shell", null, ct, true, false);

    /// <summary>
    /// Exactly api/crosshairs is on the anonymous list, so the library request goes without a
    /// bearer even when signed in.
    /// </summary>
    public Task<ApiResult<CrosshairLibraryResponse>> CrosshairLibraryAsync(CancellationToken ct) =>
        _api.SendAsync<CrosshairLibraryResponse>(HttpMethod.Get, "api/crosshairs", null, ct);

    /// <summary>
    /// SendAsync would treat the preview path as anonymous, but DownloadAsync attaches the bearer
    /// anyway when one is stored.
    /// </summary>
    public Task<ApiResult<byte[]>> CrosshairPreviewAsync(Guid id, CancellationToken ct) =>
        _api.DownloadAsync($"api/crosshairs/{id}/preview", ct);

    /// <summary>
    /// Not anonymous: the bearer goes with it and the server decides whether a premium asset may be
    /// handed out.
    /// </summary>
    public Task<ApiResult<byte[]>> CrosshairAssetAsync(Guid id, CancellationToken ct) =>
        _api.DownloadAsync($"api/crosshairs/{id}/asset", ct);

    /// <summary>
    /// The public feed is anonymous by path and so is sent without a bearer. The admin list above
    /// uses the authenticated manage path.
    /// </summary>
    public Task<ApiResult<List<Announcement>>> AnnouncementsAsync(CancellationToken ct) =>
        _api.SendAsync<List<Announcement>>(HttpMethod.Get, "api/announcements", null, ct);

    /// <summary>
    /// The donation shapes belong to the UI, so the caller names the type the reply binds to.
    /// </summary>
    public Task<ApiResult<T>> DonationLeadersAsync<T>(CancellationToken ct) =>
        _api.SendAsync<T>(HttpMethod.Get, "api/donations/leaders", null, ct);

    /// <summary>Creates a PayPal donation order on the server; the reply carries the approval URL.</summary>
    public Task<ApiResult<T>> DonationCheckoutAsync<T>(decimal amount, bool showName, CancellationToken ct) =>
        _api.SendAsync<T>(HttpMethod.Post, "api/donations/checkout", new { amount, currency = "USD", showName }, ct);

    /// <summary>Raw reply of the health probe; any 2xx counts as reachable.</summary>
    public Task<ApiResult<byte[]>> HealthAsync(CancellationToken ct) =>
        _api.DownloadAsync("health", ct);

    public Task<ApiResult<AdminCrosshairList>> AdminCrosshairsAsync(CancellationToken ct) =>
        _api.SendAsync<AdminCrosshairList>(HttpMethod.Get, "api/admin/crosshairs", null, ct);

    public Task<ApiResult<AdminCrosshairItem>> CreateAdminCrosshairAsync(object body, CancellationToken ct) =>
        _api.SendAsync<AdminCrosshairItem>(HttpMethod.Post, "api/admin/crosshairs", body, ct);

    public Task<ApiResult<AdminCrosshairItem>> SaveAdminCrosshairAsync(Guid id, object body, CancellationToken ct) =>
        _api.SendAsync<AdminCrosshairItem>(HttpMethod.Put, $"api/admin/crosshairs/{id}", body, ct);

    public Task<ApiResult<object>> DeleteAdminCrosshairAsync(Guid id, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Delete, $"api/admin/crosshairs/{id}", null, ct);

    /// <summary>
    /// The ids are sent in the order given.
    /// </summary>
    public Task<ApiResult<object>> ReorderAdminCrosshairsAsync(Guid[] ids, CancellationToken ct) =>
        _api.SendAsync<object>(HttpMethod.Post, "api/admin/crosshairs/reorder", new { ids }, ct);
}

/// <summary>
/// Reply shape for the mail settings calls. When a field is missing from the server's JSON, the
/// deserializer keeps these initial values, such as port 587 with SSL on.
/// </summary>
public sealed class MailAdminDto
{
    public string Host { get; set; } = "smtp.gmail.com";
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string SenderName { get; set; } = "brivolin";
    public bool Ssl { get; set; } = true;
    public string Security { get; set; } = "STARTTLS / SSL";
    public string Provider { get; set; } = "SMTP";
    public bool Configured { get; set; }
    public bool ApiConnected { get; set; }
    public bool GoogleSecretConfigured { get; set; }
    public string GoogleClientId { get; set; } = string.Empty;
    public bool PasswordConfigured { get; set; }
    public string LastStatus { get; set; } = "Unknown";
    public string LastError { get; set; } = string.Empty;
}

/// <summary>
/// Bound case-insensitively from the reply of the mail and template test calls.
/// </summary>
public sealed class MailTestResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// A reply without these fields binds to Found false with empty strings.
/// </summary>
public sealed class GmailCodeResult
{
    public bool Found { get; set; }
    public string Code { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// LastChecked is nullable, so a reply without a check time stays null rather than taking the
/// minimum date.
/// </summary>
public sealed class PayPalTestResult
{
    public bool Connected { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public DateTimeOffset? LastChecked { get; set; }
}

/// <summary>
/// Three separate checks from the validate call; each stays false unless the reply sets it.
/// </summary>
public sealed class PayPalValidateResult
{
    public bool CredentialsValid { get; set; }
    public bool WebhookIdPresent { get; set; }
    public bool WebhookVerified { get; set; }
    public string Environment { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
