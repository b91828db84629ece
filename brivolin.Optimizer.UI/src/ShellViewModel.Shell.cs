/*
 * Drives the shell's life cycle. InitializeAsync restores the stored session, applies the remote
 * configuration and starts the timers before loading the first page. Every page change goes
 * through NavigateAsync, which hands loaders an epoch and a cancellation token so they can drop
 * results once the user has moved on. The optimizer catalog rebuilds the OptimizerRow objects in
 * Optimizers, and the display filter, dashboard figures, apply job and RAM row all read from that
 * one list. Remote configuration is written under the _configApply semaphore, so overlapping
 * refreshes from timers and commands do not interleave their writes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

/// <summary>
/// The shell's own core: the services handed to the constructor, its timers, start-up, navigation
/// with page loading, the dashboard, the optimizer catalog and its apply job, RAM, toast and the
/// settings that come from local storage or the remote configuration.
/// </summary>
public sealed partial class ShellViewModel
{
    readonly OptimizationEngine _engine;
    readonly HardwareService _hardware;
    readonly NetworkService _network;
    readonly AuthService _auth;
    readonly RemoteConfigClient _configClient;
    readonly UpdateClient _updates;
    readonly GamingModeService _gaming;
    readonly BackupService _backups;
    readonly OptimizationHistoryStore _history;
    readonly EntitlementService _entitlements;
    readonly TokenStore _tokens;
    readonly BrivolinApiClient _api;
    readonly BillingClient _billing;
    readonly RamCacheService _ram;
    readonly RainbowSixService _rainbow;
    readonly DownloadManager _downloads;
    readonly SpeedTestService _speedTest;
    readonly SpeedTestHistoryStore _speedHistory;
    readonly WallpaperService _wallpaper;

    public IReadOnlyList<string> Pages { get; }

    /// <summary>
    /// _syncTimer starts in InitializeAsync, _liveTimer and _entitlementTimer stop when the session
    /// expires, and _ramCooldownTimer stops itself once TickRamCooldown reaches zero.
    /// </summary>
    readonly DispatcherTimer _liveTimer;
    readonly DispatcherTimer _syncTimer;
    readonly DispatcherTimer _entitlementTimer;
    readonly DispatcherTimer _resendTimer;
    readonly DispatcherTimer _ramCooldownTimer;
    readonly DispatcherTimer _ramAutoTimer;
    /// <summary>
    /// AppQueryDebounced stops this timer before filtering, so each start of the timer leads to a
    /// single FilterApps call.
    /// </summary>
    DispatcherTimer? _appQueryDebounce;

    /// <summary>
    /// Each navigation bumps the epoch and cancels the previous page load, so StillCurrent can tell
    /// a load that the user has since left.
    /// </summary>
    int _navEpoch;
    /// <summary>
    /// Replaced on every navigation after the previous source is cancelled; its token goes to the
    /// page loader.
    /// </summary>
    CancellationTokenSource? _navCts;
    DateTimeOffset _dashboardStamp;
    DateTimeOffset _activityStamp;
    DateTimeOffset _premiumStamp;
    /// <summary>
    /// A new toast cancels the previous source, so the hide delay started for an older toast cannot
    /// hide the newer one.
    /// </summary>
    CancellationTokenSource? _toastCts;
    Func<Task>? _pendingConfirm;
    /// <summary>
    /// Created per apply job; CancelApply cancels it, after which the remaining rows of that job
    /// are marked Cancelled instead of being applied.
    /// </summary>
    CancellationTokenSource? _applyCts;
    /// <summary>
    /// The rows the preview listed; ConfirmApplyPreviewAsync applies this same list rather than
    /// planning again, so the user gets exactly what was shown.
    /// </summary>
    IReadOnlyList<OptimizerRow> _plannedApply = Array.Empty<OptimizerRow>();
    /// <summary>
    /// While true, auto-clean ticks do nothing and RefreshRamSnapshot keeps RamCanRun false.
    /// </summary>
    bool _ramBusy;
    /// <summary>Seconds left before Clean RAM may run again; -1 while no cooldown runs.</summary>
    int _ramCooldown = -1;
    /// <summary>
    /// TickRamCooldown loads this on its first tick and counts down at once: -1 becomes 15, then
    /// 14, so the button shows "Ready in 14s", and it is re-enabled on the fifteenth tick.
    /// </summary>
    const int RamCooldownSeconds = 15;
    /// <summary>
    /// Motion settings are written only after start-up, so the constructor's loading of the saved
    /// values does not write half-loaded values back.
    /// </summary>
    bool _uiReady;

    [ObservableProperty]
    HardwareSnapshot? hardware;

    /// <summary>
    /// Copied from _api.IsOffline after every remote configuration refresh and after a failed
    /// connection retry.
    /// </summary>
    [ObservableProperty]
    bool isOffline;

    [ObservableProperty]
    bool showConnectionError;

    /// <summary>
    /// Comes from the remote configuration; the maintenance screen is shown only while
    /// AdminUnlocked is false.
    /// </summary>
    [ObservableProperty]
    bool maintenanceMode;

    /// <summary>Restores the session and the remote state once the window is shown.</summary>
    public async Task InitializeAsync()
    {
        _uiReady = true;
        _freeSlots = FreeSlotStore.LoadCachedAssignments();
        // The session is applied first, so ShowAuthShell is already known for the branches below.
        ApplySession(_tokens.Load());
        ShowOnboarding = !FreeSlotStore.OnboardingDone();
        try
        {
            await _auth.RefreshProviderStatusAsync(CancellationToken.None);
            GoogleConfigured = GooglePkceClient.IsConfigured;
            // A provider button is usable only when it is configured and no sign-in is running.
            GoogleCanUse = GoogleConfigured && !AuthBusy;
            DiscordConfigured = DiscordPkceClient.IsConfigured;
            DiscordCanUse = DiscordConfigured && !AuthBusy;
        }
        catch (Exception)
        {
            // Provider status is optional; the buttons keep their configured state.
        }

        // Configuration is applied before the first page loads, so the maintenance and update
        // prompts are in place from the start.
        await RefreshRemoteConfigAsync(apply: true);
        _syncTimer.Start();
        // Entitlement checks need a session, so a signed-out start does not run them.
        if (!ShowAuthShell)
        {
            _entitlementTimer.Start();
            await SyncEntitlementAsync();
        }
        RestoreCrosshairOverlay();
        // The first page is already current, so its timers are started here rather than by a page change.
        if (!ShowAuthShell) OnCurrentPageChanged(CurrentPage);
        // Runs signed in or signed out, and loads the data of whatever page is current.
        await NavigateAsync(CurrentPage);
    }

    /// <summary>Shows the signed-in or signed-out state of the stored session.</summary>
    void ApplySession(AuthTokens? tokens)
    {
        // A missing session and an access token that is blank or whitespace both count as signed
        // out.
        var signedIn = tokens is not null && !string.IsNullOrWhiteSpace(tokens.AccessToken);
        AuthMachine = signedIn ? "LoggedIn" : "LoggedOut";
        // A blank display name falls back to the email, so the label always shows something for a
        // signed-in account.
        AccountLabel = !signedIn ? "Account"
            : string.IsNullOrWhiteSpace(tokens!.DisplayName) ? tokens.Email : tokens.DisplayName;
        AccountStateLabel = signedIn ? "Signed in" : "Signed out";
        AccountEmail = signedIn ? tokens!.Email : string.Empty;
        ShowAuthShell = !signedIn;
        if (signedIn) return;
        // Signed out, the last account's subscription answer no longer applies.
        MySubscription = new();
        RefreshPremiumLabels();
    }

    void HandleSessionExpired()
    {
        // Tokens are cleared first, so any later catalog refresh loads no session and entitlement
        // checks see the user as signed out.
        _tokens.Clear();
        _liveTimer.Stop();
        _entitlementTimer.Stop();
        AdminUnlocked = false;
        _navTarget = CurrentPage;
        ApplySession(null);
        AuthPane = "Login";
        AuthStatus = "Your session expired. Sign in again to continue.";
        ShowLoginAgain = true;
    }

    /// <summary>
    /// Concurrent runs are allowed so that a click during a slow load is not blocked; the newer
    /// call cancels the older one instead.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    Task NavigateAsync(string? page)
    {
        if (string.IsNullOrWhiteSpace(page)) return Task.CompletedTask;
        _navCts?.Cancel();
        _navCts = new CancellationTokenSource();
        // The epoch is bumped before the loader starts, so StillCurrent in an older load sees a
        // number that no longer matches.
        var epoch = ++_navEpoch;
        // Optimizer sub-pages are the library with a preset filter: "TweaksFavorites" → "Favorites".
        if (page.StartsWith("Tweaks", StringComparison.Ordinal))
            TweakFilter = page.Length > 6 ? page[6..] : "All";
        // The page switches right away; its data arrives later through the loader.
        CurrentPage = page;
        Status = page;
        ApplyPageInfo(page);
        // The loader receives this navigation's epoch and token so it can check StillCurrent
        // before writing results.
        return LoadPageDataAsync(page, epoch, _navCts.Token);
    }

    void ApplyPageInfo(string page)
    {
        var info = PageCatalog.Resolve(page);
        PageTitle = info.Title;
        PageSubtitle = info.Subtitle;
        PageDescription = info.Description;
        PageLead = info.Lead;
    }

    /// <summary>
    /// Both checks are needed: the epoch catches a newer navigation, and the token catches
    /// cancellation. For example, a load started at epoch 5 is stale once another navigation sets
    /// _navEpoch to 6.
    /// </summary>
    bool StillCurrent(int epoch, CancellationToken cancellationToken) =>
        epoch == _navEpoch && !cancellationToken.IsCancellationRequested;

    async Task LoadToolsPageAsync(string page, int epoch, CancellationToken cancellationToken)
    {
        // A page name not listed here loads nothing.
        switch (page)
        {
            case "Launchers":
                // The launcher list is built once; later visits only filter it again.
                if (_allLaunchers.Count == 0)
                    _allLaunchers = LauncherCatalog.All.Select(d => new LauncherRow(d)).ToList();
                FilterLaunchers();
                break;
            case "Crosshair":
                await LoadCrosshairPageAsync(cancellationToken);
                break;
            case "Memory":
                RefreshRamSnapshot();
                // The catalog must exist before SyncRamRow can find the RAM clean row.
                if (Optimizers.Count == 0) await RefreshCatalogCoreAsync(false, false, cancellationToken);
                SyncRamRow();
                break;
            case "Windows":
            case "Tweak":
                // The current rows are filtered at once, then detection runs again and the refresh
                // filters the new rows.
                ApplyDisplayFilter();
                await RefreshCatalogCoreAsync(false, false, cancellationToken);
                break;
            case "RainbowSix":
                await LoadRainbowAsync(epoch, cancellationToken);
                break;
            case "Background":
                await LoadWallpaperPageAsync(epoch, cancellationToken);
                break;
            case "Apps":
                // The app scan runs only on the first visit; later visits filter the cached list.
                if (_allApps.Count == 0) await ScanAppsAsync();
                else FilterApps();
                break;
            case "Donation":
                await LoadDonationPageAsync(cancellationToken);
                break;
        }
    }

    // ---- timers ----

    async Task TickLiveAsync()
    {
        // Sampling runs off the UI thread, and the continuation writes the bound properties back
        // on the dispatcher.
        var live = await Task.Run(_hardware.SampleLive);
        Live = live;
        // When usage cannot be read, no point is added, so the line does not drop to zero.
        if (live.CpuUsageAvailable) PushSpark(_cpuSpark, live.CpuPercent);
        if (live.GpuUsageAvailable) PushSpark(_gpuSpark, live.GpuPercent);
        // A new list each tick, so the bound sparkline sees a change.
        CpuSpark = _cpuSpark.ToArray();
        GpuSpark = _gpuSpark.ToArray();
        CpuHover = $"{live.CpuName} · {live.CpuPercentText} · {live.CpuTempText}";
        GpuHover = $"{live.GpuName} · {live.GpuPercentText} · {live.VramText}";
    }

    static void PushSpark(Queue<double> queue, double value)
    {
        // Keeps the last 40 samples: adding a 41st drops the oldest.
        queue.Enqueue(value);
        while (queue.Count > 40) queue.Dequeue();
    }

    /// <summary>
    /// Applies the remote configuration in full, just as start-up does.
    /// </summary>
    Task SyncCentralAsync() => RefreshRemoteConfigAsync(apply: true);

    void TickRamCooldown()
    {
        // -1 means no cooldown is running, so the first tick starts one.
        if (_ramCooldown < 0) _ramCooldown = RamCooldownSeconds;
        _ramCooldown--;
        if (_ramCooldown > 0)
        {
            RamCanRun = false;
            RamButtonLabel = $"Ready in {_ramCooldown}s";
            return;
        }

        // Resetting to -1 is what lets RefreshRamSnapshot enable the button again.
        _ramCooldown = -1;
        _ramCooldownTimer.Stop();
        RamButtonLabel = "Clean RAM";
        RamCanRun = true;
    }

    /// <summary>
    /// Runs only when auto-clean is on and no clean is already running; otherwise nothing happens.
    /// </summary>
    Task AutoCleanRamTickAsync() => AutoCleanRam && !_ramBusy ? RunRamCleanAsync() : Task.CompletedTask;

    void AppQueryDebounced(object? sender, EventArgs e)
    {
        _appQueryDebounce?.Stop();
        FilterApps();
    }

    // ---- remote configuration, maintenance and version gate ----

    async Task RefreshRemoteConfigAsync(bool apply)
    {
        // IsOffline is updated even when the result is not applied or the refresh failed.
        var result = await _configClient.RefreshAsync(CancellationToken.None);
        IsOffline = _api.IsOffline;
        // On failure the previous configuration values stay on screen.
        if (!apply || !result.Succeeded) return;
        var news = await _billing.AnnouncementsAsync(CancellationToken.None);
        if (news.Succeeded)
            AnnouncementText = news.Value?.FirstOrDefault(a => a.Active) is { } item ? $"{item.Title}: {item.Body}" : string.Empty;
        // Serializes the whole write so the sync timer and user commands cannot mix two
        // configurations.
        await _configApply.WaitAsync();
        try
        {
            var config = _configClient.Current;
            Configuration = config;
            var shell = config.Shell;
            BrandApplicationName = shell.Branding.ApplicationName;
            LogoVisible = shell.Branding.LogoVisible;
            LogoAnimate = shell.Branding.LogoAnimate;
            LogoCompact = shell.Branding.LogoCompact;
            ShowCommandHint = shell.Ui.CommandHint;
            AdminTooltips = shell.Ui.Tooltips;
            ShowOfferBadge = shell.Ui.ShowOfferBadge;
            ShowFortniteSection = shell.Ui.FortniteSection;
            ShowDisplaySection = Flag(shell, "display");
            DisplayGpu.ApplyRemote(ShowDisplaySection, Flag(shell, "display.refresh"), Flag(shell, "display.resolution"),
                Flag(shell, "display.hdr"), Flag(shell, "display.vrr"), Flag(shell, "display.nvidia"),
                Flag(shell, "display.fortnite"), Flag(shell, "display.presets"), Flag(shell, "display.lowLatency"),
                Flag(shell, "display.power"), Flag(shell, "display.vsync"), Flag(shell, "display.maxFps"),
                Flag(shell, "display.texture"), Flag(shell, "display.shader"), Flag(shell, "display.threaded"),
                shell.Content.TryGetValue("display.description", out var description) ? description : DisplayGpu.PageDescription);
            // A separate copy whose lookups ignore case.
            _uiCopy = new Dictionary<string, string>(shell.Content, StringComparer.OrdinalIgnoreCase);
            MaintenanceMode = shell.Maintenance.Enabled;
            MaintenanceTitle = shell.Maintenance.Title;
            MaintenanceMessage = shell.Maintenance.Message;
            // An unlocked admin can keep using the app during maintenance.
            ShowMaintenance = MaintenanceMode && !AdminUnlocked;

            Update = config.Update;
            var newer = IsNewerVersion(config.Update.Version, ProductVersion);
            var belowMinimum = IsNewerVersion(shell.VersionGate.Minimum, ProductVersion);
            // Being below the minimum forces the update whatever the Mandatory flag says; a newer
            // version forces it only when flagged.
            MandatoryUpdate = belowMinimum || (newer && config.Update.Mandatory);
            UpdateHasDownload = UpdateInfo.IsSafeDownloadUrl(config.Update.DownloadUrl);
            ShowUpdatePrompt = newer || belowMinimum;
            // Blank remote text keeps the previous title.
            if (!string.IsNullOrWhiteSpace(config.Update.Title)) UpdateTitle = config.Update.Title;
            // The body comes from the update notes first, then from the version-gate message; if
            // both are blank it stays unchanged.
            if (!string.IsNullOrWhiteSpace(config.Update.Notes)) UpdateBody = config.Update.Notes;
            else if (!string.IsNullOrWhiteSpace(shell.VersionGate.Message)) UpdateBody = shell.VersionGate.Message;
        }
        finally
        {
            // Released in finally so that an exception while applying cannot leave later refreshes
            // waiting forever.
            _configApply.Release();
        }
    }

    /// <summary>A feature flag the server did not send counts as on.</summary>
    static bool Flag(AppShellDto shell, string key) => !shell.FeatureFlags.TryGetValue(key, out var on) || on;

    /// <summary>
    /// Both strings must parse, and Version needs at least two parts: "2.1" against "2.0.9" is
    /// newer, while "3" or null gives false, so a bad string never raises a prompt.
    /// </summary>
    static bool IsNewerVersion(string? candidate, string current) =>
        Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;

    [RelayCommand]
    Task CheckForUpdatesAsync() => LoadSettingsExtrasAsync();

    [RelayCommand]
    void DismissUpdate()
    {
        // A mandatory update cannot be dismissed.
        if (!MandatoryUpdate) ShowUpdatePrompt = false;
    }

    [RelayCommand]
    async Task RetryConnectionAsync()
    {
        // The backoff is cleared so the health call really reaches the server instead of failing
        // at once.
        _api.ClearBackoff();
        if (!(await _billing.HealthAsync(CancellationToken.None)).Succeeded)
        {
            IsOffline = _api.IsOffline;
            PushToast("The server is still unreachable.", "err");
            return;
        }
        await RefreshRemoteConfigAsync(apply: true);
    }

    [RelayCommand]
    void SaveApiUrl()
    {
        if (string.IsNullOrWhiteSpace(ApiBaseUrl)) return;
        ApiOptions.SaveLocal(ApiBaseUrl);
        _api.UseBaseUrl(ApiBaseUrl);
        // The field then shows what the client reports as its base address, or the typed text when
        // that is null.
        ApiBaseUrl = _api.BaseUrl ?? ApiBaseUrl;
        PushToast("API address saved.", "ok");
    }

    async Task LoadSettingsExtrasAsync()
    {
        ApiBaseUrl = _api.BaseUrl ?? string.Empty;
        UpdateStatus = "Checking for updates…";
        await RefreshRemoteConfigAsync(apply: true);
        // Offline is checked first, since ShowUpdatePrompt may still hold the answer of an earlier
        // configuration.
        UpdateStatus = IsOffline ? "Update check unavailable while offline."
            : ShowUpdatePrompt ? $"Version {Update.Version} is available."
            : "You are on the latest version.";
    }

    string BuildDiagnostics()
    {
        var snap = _hardware.Snapshot();
        var report = new StringBuilder();
        // Plain text with one line per item.
        report.AppendLine($"{BrandApplicationName} {ProductVersion} (build {ProductBuild})");
        report.AppendLine($"Windows: {snap.Windows}");
        report.AppendLine($"CPU: {snap.Cpu}");
        report.AppendLine($"GPU: {snap.Gpu} (driver {snap.GpuDriver})");
        report.AppendLine($"RAM: {snap.Ram}");
        report.AppendLine($"Storage: {snap.Storage}");
        report.AppendLine($"Displays: {snap.Displays}");
        report.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}, {RuntimeInformation.OSArchitecture}");
        report.AppendLine($"Lite mode: {(UiPerf.PreferLite ? "on" : "off")}");
        report.AppendLine($"API: {_api.BaseUrl} ({(_api.IsOffline ? "offline" : "online")})");
        return report.ToString();
    }

    void PersistMotion()
    {
        if (!_uiReady) return;
        // The email is saved only when RememberMe is on; otherwise an empty string is stored.
        FreeSlotStore.SaveUi(AmbientMotionEnabled, ReducedMotion, RememberMe ? Email : string.Empty, MotionIntensity,
            PageTransitionsEnabled, TextAnimationsEnabled, CardAnimationsEnabled, BackgroundEffectsEnabled);
    }

    // ---- onboarding ----

    [RelayCommand]
    void NextOnboarding()
    {
        var topics = PageCatalog.Help;
        // At most three steps are shown. With five topics the step moves from 0 to 1, then to 2
        // with "Finish", and the next call ends onboarding; with a single topic the first call
        // ends it.
        if (OnboardingStep + 1 >= Math.Min(3, topics.Count))
        {
            SkipOnboarding();
            return;
        }

        OnboardingStep++;
        OnboardingTitle = topics[OnboardingStep].Title;
        OnboardingBody = topics[OnboardingStep].Body;
        OnboardingPrimary = OnboardingStep + 1 >= Math.Min(3, topics.Count) ? "Finish" : "Continue";
    }

    [RelayCommand]
    void SkipOnboarding()
    {
        // InitializeAsync reads this mark, so onboarding does not come back on the next start.
        FreeSlotStore.MarkOnboardingDone();
        ShowOnboarding = false;
    }

    // ---- toast ----

    void PushToast(string text, string kind)
    {
        _toastCts?.Cancel();
        _toastCts = new CancellationTokenSource();
        ToastText = text;
        ToastKind = kind;
        // Only "err" gets the warning icon; every other kind shows the spark.
        ToastIcon = kind == "err" ? "Warning" : "Spark";
        ToastVisible = true;
        // Not awaited: the toast hides itself later unless a newer toast cancels the token first.
        _ = HideToastAfterDelayAsync(_toastCts.Token);
    }

    // ---- dashboard ----

    async Task RefreshDashboardCoreAsync(CancellationToken cancellationToken)
    {
        DashboardLoading = true;
        try
        {
            // Hardware sampling runs off the UI thread.
            var (snap, live) = await Task.Run(SampleHardwareTick, cancellationToken);
            Hardware = snap;
            Live = live;
            // Detection runs only when no catalog exists yet; otherwise the current rows are
            // counted.
            if (Optimizers.Count == 0) await RefreshCatalogCoreAsync(false, false, cancellationToken);
            var history = await Task.Run(GetHistory, cancellationToken);
            History = history;
            // The first six history entries become the activity feed.
            Activity = history.Take(6).Select(h => new ActivityItem(
                h.Succeeded ? IconGlyph.Success : IconGlyph.Warning,
                $"{h.Action} · {h.OptimizerName}",
                h.Timestamp.ToLocalTime().ToString("g"),
                h.Succeeded ? "ok" : "err")).ToList();
            if (history.Count > 0) LastOptimization = history[0].Timestamp.ToLocalTime().ToString("g");

            var supported = Optimizers.Where(r => r.Detection.IsSupported).ToList();
            TotalTweaks = Optimizers.Count;
            AppliedTweakCount = supported.Count(r => r.Detection.IsApplied);
            PendingTweaks = supported.Count(r => r.Detection.IsRecommended && !r.Detection.IsApplied);
            // Counts only failures from the last 24 hours.
            FailedTweaks = history.Where(h => h.Timestamp > DateTimeOffset.Now.AddDays(-1)).Count(h => !h.Succeeded);
            RestartTweaks = supported.Count(r => r.Detection.IsApplied && r.Optimization.RequiresRestart);
            // Locked rows are counted over the whole catalog, not only supported rows.
            PremiumLockedTweaks = Optimizers.Count(r => !r.Unlocked);
            // Integer division truncates: 7 applied of 20 supported gives 35; no supported rows
            // gives 0 and avoids a division by zero.
            PerformanceEstimate = supported.Count == 0 ? 0 : AppliedTweakCount * 100 / supported.Count;
            // Lists at most five open recommendations, in catalog order.
            Recommendations = supported
                .Where(r => r.Unlocked && r.Detection.IsRecommended && !r.Detection.IsApplied)
                .Take(5)
                .Select(r => new RecommendItem(r.Name, r.Detection.Message, r.Category, r.Optimization, r.Detection))
                .ToList();

            GamingModeStatus = _gaming.Mode.ToString() + (_gaming.IsSessionActive ? " (session active)" : "");
            HealthItems = new[]
            {
                new HealthItem("Memory", live.RamLine, "Memory"),
                new HealthItem("Network", live.ConnectionLine, "Network"),
                new HealthItem("Optimizations", $"{AppliedTweakCount} of {supported.Count} applied", "Optimizer"),
                new HealthItem("Gaming mode", GamingModeStatus, "Gaming"),
            };
            ProfileCpu = snap.Cpu;
            ProfileGpu = snap.Gpu;
            ProfileNet = live.ConnectionLine;
            ProfileInput = CategoryState(supported, "Input");
            ProfileBg = CategoryState(supported, "Performance");
            ProfileStatus = PendingTweaks == 0 ? "READY" : $"{PendingTweaks} PENDING";
            ScoreCaption = PendingTweaks == 0 ? "OPTIMIZED" : "READY TO OPTIMIZE";
            SystemStatusLine = live.RamAvailable && live.NetworkUp ? "SYSTEM READY" : "CHECK SYSTEM";
            HeroTitle = PendingTweaks == 0 ? "Your system is optimized" : $"{PendingTweaks} recommended optimizations";
            HeroSubtitle = $"{snap.Cpu} · {snap.Gpu} · {snap.Ram}";
        }
        finally
        {
            // Cleared in finally, so a failed sample or detection does not leave the loading state
            // on.
            DashboardLoading = false;
        }

        // The ping runs after loading ends; an exception above skips it.
        await RunPingAsync(cancellationToken);
    }

    static string CategoryState(IReadOnlyList<OptimizerRow> rows, string category)
    {
        // The category match ignores case. For example, 2 of 5 Input rows applied gives "2 of 5
        // applied", and no rows gives "Unavailable".
        var inCategory = rows.Where(r => string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
        return inCategory.Count == 0 ? "Unavailable" : $"{inCategory.Count(r => r.Detection.IsApplied)} of {inCategory.Count} applied";
    }

    // ---- optimizer catalog ----

    [RelayCommand]
    Task RefreshCatalogAsync() => RefreshCatalogCoreAsync(false, false, CancellationToken.None);

    /// <summary>
    /// Detects every module and rebuilds the rows. A module is unlocked only where the entitlement
    /// service allows it for the stored session and the server's feature flags.
    /// </summary>
    async Task RefreshCatalogCoreAsync(bool forceDetect, bool keepStatus, CancellationToken cancellationToken)
    {
        if (!keepStatus) Status = "Detecting optimizations...";
        // Stored so other members can read the latest detection results.
        _detections = await _engine.DetectAllAsync(cancellationToken);
        // When a module has duplicate detections, the first one wins.
        var byId = _detections.GroupBy(d => d.OptimizerId).ToDictionary(g => g.Key, g => g.First());
        // Tokens are loaded fresh on every refresh, so unlocking follows the current session.
        var tokens = _tokens.Load();
        var flags = _configClient.Current.FeatureFlags;
        Optimizers = _engine.Optimizations
            .Select(o => new OptimizerRow(
                o,
                byId.TryGetValue(o.Id, out var detection) ? detection : new OptimizationDetectionResult { OptimizerId = o.Id, Message = "Not detected." },
                _entitlements.CanUse(o, tokens, flags),
                _freeSlots.Contains(o.Id),
                _favorites.Contains(o.Id)))
            .ToList();
        // The rows are new objects, so the filtered views and the RAM row must be rebuilt from
        // them.
        ApplyDisplayFilter();
        SyncRamRow();
        // With keepStatus false, Status goes back to the page title once detection ends.
        if (!keepStatus) Status = PageTitle;
    }

    void ApplyDisplayFilter()
    {
        // Steps run in order: category, search text, filter, sort. Blank or "All" values skip a
        // step.
        IEnumerable<OptimizerRow> rows = Optimizers;
        if (!string.IsNullOrWhiteSpace(OptimizerCategory) && OptimizerCategory != "All")
            rows = rows.Where(r => string.Equals(r.Category, OptimizerCategory, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(TweakQuery))
            rows = rows.Where(r => r.Name.Contains(TweakQuery, StringComparison.OrdinalIgnoreCase)
                || r.Optimization.Description.Contains(TweakQuery, StringComparison.OrdinalIgnoreCase));
        // An unknown filter shows every row.
        rows = (TweakFilter ?? "All").ToLowerInvariant() switch
        {
            "recommended" => rows.Where(r => r.Detection.IsRecommended && !r.Detection.IsApplied),
            "applied" => rows.Where(r => r.Detection.IsApplied),
            "favorites" => rows.Where(r => r.IsFavorite),
            _ => rows
        };
        var profile = SelectedProfileKind();
        rows = (TweakSort ?? "").ToLowerInvariant() switch
        {
            "name" => rows.OrderBy(r => r.Name),
            "safety" or "risk" => rows.OrderBy(r => r.Optimization.RiskLevel).ThenBy(r => r.Name),
            _ => rows.OrderByDescending(r => r.Detection.IsRecommended && !r.Detection.IsApplied)
                .ThenByDescending(r => profile is { } p && r.Optimization.Profiles.Contains(p))
                .ThenBy(r => r.Optimization.RiskLevel)
                .ThenBy(r => r.Name)
        };
        DisplayedOptimizers = rows.ToList();
        ShowOptimizerEmpty = DisplayedOptimizers.Count == 0;
        PublishActiveOptimizerCards();
    }

    OptimizationProfileKind? SelectedProfileKind() =>
        Enum.TryParse<OptimizationProfileKind>(SelectedProfile, true, out var kind) ? kind : null;

    void PublishActiveOptimizerCards()
    {
        OptimizerPageCards = DisplayedOptimizers;
        TweakPageCards = DisplayedOptimizers;
        // These page lists come from the whole catalog and ignore the current filter; their
        // category match is exact.
        FortnitePageCards = Optimizers.Where(IsFortniteRow).ToList();
        PerformancePageCards = Optimizers.Where(r => r.Category == "Performance").ToList();
        PrivacyPageCards = Optimizers.Where(r => r.Category == "Privacy").ToList();
        // Featured is the first open displayed row, and the next three become secondary.
        var open = DisplayedOptimizers.Where(r => r.Unlocked && r.Detection.IsSupported && !r.Detection.IsApplied).ToList();
        FeaturedOptimizer = open.FirstOrDefault();
        SecondaryOptimizers = open.Skip(1).Take(3).ToList();
    }

    static bool IsFortniteRow(OptimizerRow row) =>
        row.Id.StartsWith("fn-", StringComparison.OrdinalIgnoreCase)
        || row.Name.Contains("Fortnite", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    Task ApplyOptimizerAsync(OptimizerRow? row) =>
        row is null ? Task.CompletedTask : RunApplyJobAsync(new[] { row });

    [RelayCommand]
    async Task RestoreOptimizerAsync(OptimizerRow? row)
    {
        // Refused while an apply job runs.
        if (row is null || ApplyJobRunning) return;
        row.RuntimePhase = "Restoring";
        var result = await _engine.RollbackAsync(row.Optimization, CancellationToken.None);
        PushToast(result.Succeeded ? $"{row.Name} restored." : result.Message, result.Succeeded ? "ok" : "err");
        // Restoring changes the figures the dashboard computes, so "Dashboard" is removed from
        // _warmPages.
        _warmPages.Remove("Dashboard");
        // keepStatus is true, so the detection message does not overwrite Status.
        await RefreshCatalogCoreAsync(false, true, CancellationToken.None);
    }

    [RelayCommand]
    void ToggleFavorite(OptimizerRow? row)
    {
        if (row is null) return;
        // The whole favorites set is saved on each toggle, and filtering again drops the row from
        // the Favorites view at once.
        row.IsFavorite = !row.IsFavorite;
        if (row.IsFavorite) _favorites.Add(row.Id);
        else _favorites.Remove(row.Id);
        FreeSlotStore.SaveFavorites(_favorites);
        ApplyDisplayFilter();
    }

    /// <summary>"OPTIMIZE NOW": previews the selected profile's recommended, unlocked modules.</summary>
    [RelayCommand]
    void OptimizeNow()
    {
        _plannedApply = PlanProfile();
        if (_plannedApply.Count == 0)
        {
            PushToast(RecommendedEmpty, "ok");
            return;
        }

        ApplyPreviewText = string.Join(Environment.NewLine,
            _plannedApply.Select(r => $"• {r.Name} — {r.Impact}, {r.RestartLabel}"));
        ShowApplyPreview = true;
    }

    /// <summary>The selected profile's modules that are recommended, unlocked and not applied yet.</summary>
    List<OptimizerRow> PlanProfile()
    {
        var profile = SelectedProfileKind();
        return Optimizers
            .Where(r => r.Unlocked && r.Detection.IsSupported && r.Detection.IsRecommended && !r.Detection.IsApplied)
            .Where(r => profile is null || r.Optimization.Profiles.Contains(profile.Value))
            .ToList();
    }

    [RelayCommand]
    void PreviewProfile() => OptimizeNow();

    [RelayCommand]
    Task ApplyProfileAsync()
    {
        // Plans and applies at once, without a preview.
        _plannedApply = PlanProfile();
        return RunApplyJobAsync(_plannedApply);
    }

    [RelayCommand]
    Task ConfirmApplyPreviewAsync()
    {
        ShowApplyPreview = false;
        return RunApplyJobAsync(_plannedApply);
    }

    [RelayCommand]
    void CancelApplyPreview() => ShowApplyPreview = false;

    [RelayCommand]
    void CancelApply() => _applyCts?.Cancel();

    [RelayCommand]
    void RestartNow() => AskConfirm("Restart now?", "Windows restarts in 5 seconds. Save your work in other programs first.", "Restart", () =>
    {
        // shutdown.exe with /r /t 5 restarts Windows after five seconds.
        Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5") { UseShellExecute = false, CreateNoWindow = true });
        return Task.CompletedTask;
    }, "danger");

    [RelayCommand]
    void CloseApply()
    {
        // The overlay cannot be closed while a job runs.
        if (ApplyJobRunning) return;
        ShowApplyOverlay = false;
        ShowApplyComplete = false;
    }

    /// <summary>
    /// Applies the rows one by one through the engine (apply, verify, history). Locked rows are
    /// skipped; each module gets at most 90 seconds.
    /// </summary>
    async Task RunApplyJobAsync(IReadOnlyList<OptimizerRow> rows)
    {
        // A second job is ignored while one runs, and an empty list does nothing; the running flag
        // is set before the first await, so a second call sees it.
        if (ApplyJobRunning || rows.Count == 0) return;
        _applyCts = new CancellationTokenSource();
        var cancel = _applyCts.Token;
        ApplyOperations.Clear();
        // Operation items line up with rows by index, which the loop relies on when reading
        // ApplyOperations[i].
        foreach (var row in rows) ApplyOperations.Add(new ApplyOperationItem(row.Id, row.Name));
        ShowApplyComplete = false;
        ShowApplyOverlay = true;
        ApplyJobRunning = true;
        ApplyCanCancel = true;
        ApplyHasFailures = false;
        ApplyIndeterminate = false;
        ApplyPercent = 0;
        ApplyPhase = "APPLYING";
        ApplyActionLabel = "APPLYING";
        ApplyDetailText = string.Empty;
        ApplyStages = new[] { new ApplyStageItem("Prepare", "Done"), new ApplyStageItem("Apply and verify", "Running"), new ApplyStageItem("Record", "Pending") };
        int applied = 0, skipped = 0, restart = 0, failed = 0, timedOut = 0;
        var details = new StringBuilder();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var op = ApplyOperations[i];
            ApplyStatusLine = row.Name;
            ApplyProgressLabel = $"{i + 1} of {rows.Count}";
            // Once cancelled, every remaining row is skipped as Cancelled without being tried;
            // locked rows are skipped as Locked and show their access label.
            if (cancel.IsCancellationRequested || !row.Unlocked)
            {
                skipped++;
                op.Glyph = "–";
                op.Status = row.Unlocked ? "Cancelled" : "Locked";
                op.Detail = row.Unlocked ? string.Empty : row.AccessLabel;
                continue;
            }

            op.Glyph = "…";
            op.Status = "Applying";
            row.RuntimePhase = "Applying";
            // The linked source ends the module on either a user cancel or the 90-second limit.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(TimeSpan.FromSeconds(90));
            try
            {
                var result = await _engine.ApplyAsync(row.Optimization, limit.Token);
                if (result.Succeeded)
                {
                    applied++;
                    if (row.Optimization.RequiresRestart) restart++;
                    op.Glyph = "✓";
                    op.Status = "Applied";
                    op.Detail = result.AfterState;
                }
                else
                {
                    failed++;
                    op.Glyph = "✕";
                    op.Status = "Failed";
                    op.Detail = result.Message;
                    details.AppendLine($"{row.Name}: {result.Message}");
                }
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                timedOut++;
                op.Glyph = "✕";
                op.Status = "Timed out";
                details.AppendLine($"{row.Name}: timed out");
            }
            catch (OperationCanceledException)
            {
                skipped++;
                op.Glyph = "–";
                op.Status = "Cancelled";
            }
            catch (Exception ex)
            {
                failed++;
                op.Glyph = "✕";
                op.Status = "Failed";
                op.Detail = ex.Message;
                details.AppendLine($"{row.Name}: {ex.Message}");
            }

            // With three rows the bar shows 33, 66, then 100.
            ApplyPercent = (i + 1) * 100 / rows.Count;
        }

        ApplyDoneApplied = applied;
        ApplyDoneSkipped = skipped;
        ApplyDoneRestart = restart;
        ApplyDoneFailed = failed;
        ApplyDoneTimedOut = timedOut;
        ApplyHasFailures = failed + timedOut > 0;
        ApplyDetailText = details.ToString();
        // Once set, RestartRequired stays on for later jobs.
        RestartRequired = RestartRequired || restart > 0;
        ApplyStages = new[] { new ApplyStageItem("Prepare", "Done"), new ApplyStageItem("Apply and verify", "Done"), new ApplyStageItem("Record", "Done") };
        ApplyPhase = "COMPLETE";
        ApplyActionLabel = "OPTIMIZE NOW";
        ApplyJobRunning = false;
        ApplyCanCancel = false;
        ShowApplyComplete = true;
        LastOptimization = DateTime.Now.ToString("g");
        _warmPages.Remove("Dashboard");
        // Detection runs again so the rows show their new state; keepStatus leaves Status alone.
        await RefreshCatalogCoreAsync(false, true, CancellationToken.None);
    }

    // ---- RAM ----

    void RefreshRamSnapshot()
    {
        var snapshot = _ram.Read();
        // A failed read disables the button and shows dashes.
        if (!snapshot.Ok)
        {
            ApplyRamUnavailable();
            return;
        }

        RamBeforeUsed = snapshot.UsedText;
        RamBeforeAvailable = snapshot.AvailableText;
        // The button is enabled only when no clean runs and no cooldown counts down.
        RamCanRun = !_ramBusy && _ramCooldown < 0;
    }

    void ApplyRamUi(RamCleanResult result)
    {
        RamProgress = 100;
        // Dashes are shown when the read after cleaning failed.
        RamAfterUsed = result.After.Ok ? result.After.UsedText : "—";
        RamAfterAvailable = result.After.Ok ? result.After.AvailableText : "—";
        RamResult = result.Succeeded ? result.Summary : result.Message;
        RamStatus = result.Succeeded ? "Completed" : "Could not complete";
    }

    void ApplyRamFailed()
    {
        RamStatus = "Could not complete";
        RamResult = "RAM cleanup could not be completed.";
    }

    void ApplyRamUnavailable()
    {
        RamStatus = "Memory information is unavailable on this PC.";
        RamBeforeUsed = "—";
        RamBeforeAvailable = "—";
        RamCanRun = false;
    }

    /// <summary>Mirrors the RAM clean state onto the catalog row of the same module.</summary>
    void SyncRamRow()
    {
        var row = Optimizers.FirstOrDefault(r => r.IsRamClean);
        if (row is null) return;
        // Busy at 40% shows "CLEANING 40%"; idle and ready shows nothing; during cooldown it shows
        // the button label, for example "Ready in 9s".
        row.RuntimePhase = _ramBusy ? $"CLEANING {RamProgress}%" : RamCanRun ? string.Empty : RamButtonLabel;
    }
}
