namespace brivolin.Optimizer.Application;

/// <summary>
/// Remote application configuration served at api/config: the shell settings (branding, copy,
/// flags, maintenance, version gate) and the published update.
/// </summary>
public sealed class RemoteAppConfiguration
{
    public AppShellDto Shell { get; set; } = new();
    public UpdateInfo Update { get; set; } = new();
    public FeatureFlags FeatureFlags { get; set; } = new();
}

/// <summary>Fetches the remote configuration and keeps the last good copy for offline use.</summary>
public sealed class RemoteConfigClient(BrivolinApiClient api)
{
    private readonly BrivolinApiClient _api = api;

    /// <summary>The last configuration the server returned, or the defaults before the first one.</summary>
    public RemoteAppConfiguration Current { get; private set; } = new();

    /// <summary>Like AppShellAsync, this call skips the back-off so a periodic sync keeps trying.</summary>
    public async Task<ApiResult<RemoteAppConfiguration>> RefreshAsync(CancellationToken ct)
    {
        var result = await _api.SendAsync<RemoteAppConfiguration>(HttpMethod.Get, "api/config", null, ct, true, false).ConfigureAwait(false);
        if (result.Succeeded && result.Value is not null) Current = result.Value;
        return result;
    }
}
