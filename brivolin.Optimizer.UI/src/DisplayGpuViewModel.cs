/*
 * Backs a display and GPU settings page. It reads monitors, driver profile settings, change
 * history and saved snapshots off the UI thread, then publishes them as bindable properties. Risky
 * changes go through preview then confirm: a preview command stores a closure in _pendingApply,
 * ConfirmPreviewAsync runs it on the thread pool, and mode changes are wrapped in a 15-second
 * auto-revert countdown built from a snapshot of the prior mode. Results come back through Ui and
 * Report, and many commands end in LoadAsync, whose generation counter drops stale reads. Colour
 * sliders preview live through a 140 ms debounce timer and are committed separately by ApplyColor.
 */
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class DisplayGpuViewModel : ObservableObject
{
    private readonly DisplaySettingsService _display;
    private readonly NvidiaSettingsService _nvidia;
    private readonly DisplayChangeStore _store;
    private readonly RestoreService _restore;
    private readonly DisplayColorService _color;
    /// <summary>
    /// Periodic GPU re-read; it is created here but only runs after StartTelemetry and stops in
    /// StopTelemetry.
    /// </summary>
    private readonly DispatcherTimer _telemetry;
    /// <summary>
    /// Snapshot of the mode taken just before a guarded change; RevertChangesAsync restores it, and
    /// KeepChanges or a revert clears it.
    /// </summary>
    private DisplaySnapshot? _pendingRevert;
    /// <summary>
    /// First snapshot of the selected monitor after the first load that found one; it is never
    /// replaced afterwards, so RestoreSessionAsync always returns to that mode.
    /// </summary>
    private DisplaySnapshot? _sessionStart;

    public DisplayGpuViewModel(
        DisplaySettingsService display,
        NvidiaSettingsService nvidia,
        DisplayChangeStore store,
        RestoreService restore,
        DisplayColorService color)
    {
        _display = display;
        _nvidia = nvidia;
        _store = store;
        _restore = restore;
        _color = color;
        // The interval is 6 seconds in lite mode and 4 seconds otherwise, so telemetry reads
        // happen less often on slower setups.
        _telemetry = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Application.UiPerf.PreferLite ? 6 : 4),
        };
        _telemetry.Tick += (_, _) => RefreshTelemetry();
        // Debounce timer for live colour preview: every slider change restarts it, so
        // PreviewColorNow runs once, 140 ms after the last change.
        _colorPreview = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        // Stopping inside Tick makes the timer one-shot; without it the preview would be re-sent
        // every 140 ms.
        _colorPreview.Tick += (_, _) => { _colorPreview.Stop(); PreviewColorNow(); };
    }

    /// <summary>
    /// Replaced as a whole on each load; SelectedMonitor is then re-matched against the new list by
    /// DeviceName.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<MonitorInfo> monitors = Array.Empty<MonitorInfo>();
    [ObservableProperty] private MonitorInfo? selectedMonitor;
    [ObservableProperty] private NvidiaGpuInfo gpu = new();
    [ObservableProperty] private IReadOnlyList<NvidiaDrsSetting> nvidiaSettings = Array.Empty<NvidiaDrsSetting>();
    [ObservableProperty] private IReadOnlyList<NvidiaDrsSetting> fortniteSettings = Array.Empty<NvidiaDrsSetting>();
    /// <summary>
    /// Rows built by RebuildRows from NvidiaSettings and filtered by AdminAllows; the category
    /// views further down split these rows.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<NvidiaSettingRow> nvidiaRows = Array.Empty<NvidiaSettingRow>();
    /// <summary>
    /// Empty whenever AllowFortniteProfile is off, even if the driver reports that profile.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<NvidiaSettingRow> fortniteRows = Array.Empty<NvidiaSettingRow>();
    [ObservableProperty] private IReadOnlyList<DisplayChangeEntry> history = Array.Empty<DisplayChangeEntry>();
    [ObservableProperty] private IReadOnlyList<DisplaySnapshot> snapshots = Array.Empty<DisplaySnapshot>();
    [ObservableProperty] private IReadOnlyList<int> refreshRates = Array.Empty<int>();
    [ObservableProperty] private IReadOnlyList<string> resolutions = Array.Empty<string>();
    [ObservableProperty] private int selectedRefresh;
    [ObservableProperty] private string selectedResolution = "";
    [ObservableProperty] private string status = "Reading display...";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool showPreview;
    [ObservableProperty] private string previewTitle = "";
    [ObservableProperty] private string previewBody = "";
    [ObservableProperty] private bool showRevert;
    /// <summary>
    /// Countdown in seconds shown in the revert dialog; BeginRevertGuard resets it to 15 and each
    /// timer tick takes one off.
    /// </summary>
    [ObservableProperty] private int revertSeconds = 15;
    [ObservableProperty] private string revertBody = "";
    [ObservableProperty] private bool showLearnMore;
    [ObservableProperty] private string learnMoreTitle = "";
    [ObservableProperty] private string learnMoreBody = "";

    // Section visibility (admin)
    [ObservableProperty] private bool showSection = true;
    /// <summary>
    /// These Allow flags are set by ApplyRemote; AdminAllows maps driver setting keys onto the last
    /// several of them.
    /// </summary>
    [ObservableProperty] private bool allowRefresh = true;
    [ObservableProperty] private bool allowResolution = true;
    [ObservableProperty] private bool allowHdr = true;
    [ObservableProperty] private bool allowVrr = true;
    [ObservableProperty] private bool allowNvidia = true;
    [ObservableProperty] private bool allowFortniteProfile = true;
    [ObservableProperty] private bool allowPresets = true;
    [ObservableProperty] private bool allowLowLatency = true;
    [ObservableProperty] private bool allowPower = true;
    [ObservableProperty] private bool allowVsync = true;
    [ObservableProperty] private bool allowMaxFps = true;
    [ObservableProperty] private bool allowTexture = true;
    [ObservableProperty] private bool allowShaderCache = true;
    [ObservableProperty] private bool allowThreaded = true;
    [ObservableProperty] private string pageDescription =
        "Manage your monitor, display configuration, and supported NVIDIA GPU settings from one place.";

    [ObservableProperty] private string nvidiaMessage = "";
    [ObservableProperty] private string lastResult = "";
    [ObservableProperty] private bool lastSucceeded;
    [ObservableProperty] private int customFps = 240;
    [ObservableProperty] private string preferredGpu = "Unavailable";
    [ObservableProperty] private bool preferredGpuSupported;
    [ObservableProperty] private string shaderCacheStatus = "Unavailable";
    [ObservableProperty] private bool shaderCacheAvailable;
    [ObservableProperty] private bool showShaderConfirm;
    [ObservableProperty] private bool showPresetPreview;
    [ObservableProperty] private string presetPreview = "";
    /// <summary>
    /// Preset name stored by PreviewPreset and read by ApplyPresetAsync after the user confirms.
    /// </summary>
    [ObservableProperty] private string pendingPreset = "";
    [ObservableProperty] private bool displayOpen = true;
    [ObservableProperty] private bool nvidiaOpen = true;
    [ObservableProperty] private bool historyOpen;
    [ObservableProperty] private string snapshotName = "Custom";
    /// <summary>
    /// True only when admin allows HDR and the selected monitor reports HDR as Supported; both
    /// BindMonitor and NotifyDerived recompute it.
    /// </summary>
    [ObservableProperty] private bool hdrWritable;
    /// <summary>
    /// Change waiting for confirmation: set by each preview command, taken and cleared by
    /// ConfirmPreviewAsync, and dropped by CancelPreview.
    /// </summary>
    private Action? _pendingApply;
    private DispatcherTimer? _revertTimer;
    /// <summary>
    /// Time of the last successful LoadAsync, used for its 45-second skip window.
    /// </summary>
    private DateTimeOffset _loadedAt;
    /// <summary>
    /// Set while a colour preview call is running; previews requested meanwhile are dropped, not
    /// queued.
    /// </summary>
    private bool _previewBusy;
    // Bumps on every LoadAsync; results from an older call are discarded so a
    // slow NVAPI pass cannot overwrite fresher data.
    private int _loadGen;

    // --- Display color controls (persistent) ---
    [ObservableProperty] private ColorCapabilities colorCaps = new();
    [ObservableProperty] private int colorBrightness = 50;
    [ObservableProperty] private int colorContrast = 50;
    [ObservableProperty] private int colorSaturation = 50;
    [ObservableProperty] private double colorGamma = 1.0;
    [ObservableProperty] private int colorTemperature = 50;
    [ObservableProperty] private int colorRed = 50;
    [ObservableProperty] private int colorGreen = 50;
    [ObservableProperty] private int colorBlue = 50;
    [ObservableProperty] private string colorStatus = "";
    [ObservableProperty] private string colorProfileName = "Custom";
    [ObservableProperty] private IReadOnlyList<ColorProfile> savedColorProfiles = Array.Empty<ColorProfile>();
    [ObservableProperty] private string colorCapabilityMessage = "";
    /// <summary>
    /// Value each setting had before a single pick was applied, keyed as "Profile:Id" and compared
    /// ignoring case; a later pick on the same setting overwrites the entry.
    /// </summary>
    private readonly Dictionary<string, uint> _nvidiaBefore = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Colour values RestorePreviousColor goes back to: after a successful apply this becomes the
    /// values that were committed before it.
    /// </summary>
    private ColorValues _previousColor = new ColorValues();
    /// <summary>
    /// Colour values last committed to the display, either loaded from it or written by a
    /// successful ApplyColor.
    /// </summary>
    private ColorValues _committedColor = new ColorValues();
    /// <summary>
    /// While true, slider change hooks skip scheduling a preview, so filling eight sliders from a
    /// load or preset does not send eight previews.
    /// </summary>
    private bool _loadingColor;
    // Bumps on every LoadColorAsync, so only the newest colour load fills the sliders.
    private int _colorGen;
    private readonly DispatcherTimer _colorPreview;

    /// <summary>
    /// Computed from SelectedMonitor with no change notification of its own; NotifyDerived raises
    /// it.
    /// </summary>
    public string CurrentDisplayLine =>
        SelectedMonitor is null
            ? "No attached monitor was reported by Windows."
            : $"{SelectedMonitor.Name}  ·  {SelectedMonitor.ResolutionLabel}  ·  {SelectedMonitor.RefreshLabel}";

    /// <summary>
    /// True when the page allows driver settings but the driver API could not be used, so the page
    /// can show why no settings are listed.
    /// </summary>
    public bool NvidiaApiUnavailable => AllowNvidia && !Gpu.ApiAvailable;
    public bool ShowMonitorPicker => Monitors.Count > 1;

    /// <summary>
    /// These capability flags and the hints below all read ColorCaps; NotifyColor raises their
    /// change events after ColorCaps is replaced.
    /// </summary>
    public bool BrightnessSupported => ColorCaps.Brightness == SettingCapability.Supported;
    public bool ContrastSupported => ColorCaps.Contrast == SettingCapability.Supported;
    public bool SaturationSupported => ColorCaps.Saturation == SettingCapability.Supported;
    public bool GammaSupported => ColorCaps.Gamma == SettingCapability.Supported;
    public bool TemperatureSupported => ColorCaps.Temperature == SettingCapability.Supported;
    public bool RgbSupported => ColorCaps.Rgb == SettingCapability.Supported;
    public string BrightnessHint => BrightnessSupported ? "0 — 100" : "Not supported by this display";
    public string ContrastHint => ContrastSupported ? "0 — 100" : "Not supported by this display";
    public string SaturationHint => SaturationSupported
        ? "Uses NVIDIA Digital Vibrance when the driver exposes it."
        : "Not supported by this display";
    public string GammaHint => GammaSupported ? "Windows gamma ramp" : "Not supported by this display";
    public string TemperatureHint => TemperatureSupported ? "Cool / Neutral / Warm via gamma ramp" : "Not supported by this display";
    public string RgbHint => RgbSupported ? "Windows gamma ramp" : "Not supported by this display";

    /// <summary>
    /// The four category views split NvidiaRows with no overlap: any category not matched by the
    /// first three falls into NvidiaOther, so each row appears in exactly one view.
    /// </summary>
    public IEnumerable<NvidiaSettingRow> NvidiaPerformance =>
        NvidiaRows.Where(s => s.Setting.Category is "Performance" or "Power");
    public IEnumerable<NvidiaSettingRow> NvidiaLatency => NvidiaRows.Where(s => s.Setting.Category == "Latency");
    public IEnumerable<NvidiaSettingRow> NvidiaDisplaySettings =>
        NvidiaRows.Where(s => s.Setting.Category is "Display" or "Texture / Image Quality" or "Shader Cache");
    public IEnumerable<NvidiaSettingRow> NvidiaOther =>
        NvidiaRows.Where(s => s.Setting.Category is not ("Performance" or "Power" or "Latency"
            or "Display" or "Texture / Image Quality" or "Shader Cache"));

    /// <summary>
    /// Reloads the whole page model in one background pass and publishes it on the caller's thread.
    /// Callers that pass a cancellable token get a 45-second skip once data exists, while commands
    /// call it with the default token and always reload. A generation number ensures only the
    /// newest call publishes results and clears Busy.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Example: a navigation load 20 seconds after a successful one, with monitors already
        // listed, returns at once; a command's reload with the default token cannot be cancelled,
        // so it never takes this path.
        if (cancellationToken.CanBeCanceled && Monitors.Count > 0
            && DateTimeOffset.UtcNow - _loadedAt < TimeSpan.FromSeconds(45))
            return;

        // Each call takes a new generation; older calls still running compare against _loadGen and
        // throw away what they read.
        int gen = Interlocked.Increment(ref _loadGen);
        Busy = true;
        Status = "Reading Windows display configuration...";
        try
        {
            var result = await Task.Run(() =>
            {
                // Reads run in this order, with cancellation checked between the slow display and
                // driver queries so a cancelled load stops early.
                var list = _display.Enumerate();
                cancellationToken.ThrowIfCancellationRequested();
                var nv = _nvidia.ReadInfo();
                cancellationToken.ThrowIfCancellationRequested();
                var global = _nvidia.ReadSettings("Global");
                // The game profile is read only when the driver info says it exists; otherwise an
                // empty list keeps later code free of null checks.
                IReadOnlyList<NvidiaDrsSetting> fortnite = nv.FortniteProfileFound
                    ? _nvidia.ReadSettings("Fortnite")
                    : Array.Empty<NvidiaDrsSetting>();

                var hist = _store.History();
                var snaps = _store.Snapshots();
                var adapters = _display.VideoAdapters();
                // The third value of the shader cache status is not used here.
                var (cacheAvailable, cacheLabel, _) = _nvidia.ShaderCacheStatus();
                return (list, nv, global, fortnite, hist, snaps, adapters, cacheAvailable, cacheLabel);
            }, cancellationToken);

            // A newer LoadAsync started while this one was reading, or the caller cancelled, so
            // these results are dropped and the newer call publishes instead.
            if (gen != _loadGen || cancellationToken.IsCancellationRequested)
                return;

            Monitors = result.list;
            Gpu = result.nv;
            NvidiaSettings = result.global;
            FortniteSettings = result.fortnite;
            History = result.hist;
            Snapshots = result.snaps;
            NvidiaMessage = Gpu.Message;

            // Keeps the user's monitor choice across reloads by matching DeviceName; if it is
            // gone, the primary monitor is used, then the first, then null when none are listed.
            var fresh = Monitors.FirstOrDefault(m => m.DeviceName == SelectedMonitor?.DeviceName);
            SelectedMonitor = fresh ?? Monitors.FirstOrDefault(m => m.Primary) ?? Monitors.FirstOrDefault();
            // BindMonitor refills the mode lists and starts a colour load for the chosen monitor.
            BindMonitor(SelectedMonitor);

            // The ??= means only the first load that has a monitor records the session start.
            _sessionStart ??= SelectedMonitor is null
                ? null
                : _display.Snapshot(SelectedMonitor, "Session start");

            ApplyPreferredGpu(result.adapters);
            // The cache is shown as available only if the driver reports it and admin allows it.
            ShaderCacheAvailable = result.cacheAvailable && AllowShaderCache;
            ShaderCacheStatus = result.cacheLabel;

            // Rows are rebuilt after NvidiaSettings and FortniteSettings change, so the views show
            // the new values.
            RebuildRows();
            Status = Monitors.Count == 0
                ? "Windows reported no attached displays."
                : $"Loaded {Monitors.Count} display(s).";
            NotifyDerived();
            // Set only after a full successful publish, so a failed or cancelled load does not
            // start the 45-second skip window.
            _loadedAt = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException)
        {
            // After a cancellation, existing data stays on screen; the status changes only when
            // nothing has been loaded yet.
            if (Monitors.Count == 0)
                Status = "Information temporarily unavailable";
        }
        catch (Exception)
        {
            Status = "Unable to detect";
        }
        finally
        {
            // Only the newest generation clears Busy, so an older load finishing early cannot hide
            // the spinner of a load still running.
            if (gen == _loadGen)
                Busy = false;
        }
    }

    public void StartTelemetry()
    {
        if (!_telemetry.IsEnabled)
            _telemetry.Start();
    }

    public void StopTelemetry()
    {
        _telemetry.Stop();
        // Also stops a pending debounced colour preview, which is then not sent.
        _colorPreview.Stop();
    }

    /// <summary>
    /// Applies the admin visibility flags and page text in one call. Rows are rebuilt afterwards so
    /// AdminAllows filters them by the new flags, and NotifyDerived recomputes HdrWritable and the
    /// derived properties.
    /// </summary>
    public void ApplyRemote(bool section, bool refresh, bool resolution, bool hdr, bool vrr,
        bool nvidia, bool fortnite, bool presets, bool lowLatency, bool power, bool vsync,
        bool maxFps, bool texture, bool shader, bool threaded, string description)
    {
        ShowSection = section;
        AllowRefresh = refresh;
        AllowResolution = resolution;
        AllowHdr = hdr;
        AllowVrr = vrr;
        AllowNvidia = nvidia;
        AllowFortniteProfile = fortnite;
        AllowPresets = presets;
        AllowLowLatency = lowLatency;
        AllowPower = power;
        AllowVsync = vsync;
        AllowMaxFps = maxFps;
        AllowTexture = texture;
        AllowShaderCache = shader;
        AllowThreaded = threaded;
        // A blank description leaves the current page text as it is.
        if (!string.IsNullOrWhiteSpace(description))
            PageDescription = description;
        RebuildRows();
        NotifyDerived();
    }

    [RelayCommand]
    public void SelectMonitor(MonitorInfo? monitor)
    {
        SelectedMonitor = monitor;
        // BindMonitor resets the mode pickers to this monitor's current mode and starts loading
        // its colour values.
        BindMonitor(monitor);
        NotifyDerived();
    }

    [RelayCommand]
    public void PreviewRefresh()
    {
        if (SelectedMonitor is null || !AllowRefresh)
            return;
        PreviewTitle = "Change Refresh Rate";
        PreviewBody = $"Current: {SelectedMonitor.RefreshLabel}\nNew: {SelectedRefresh} Hz\nMonitor: {SelectedMonitor.Name}\nResolution: {SelectedMonitor.ResolutionLabel}";
        // The closure reads SelectedRefresh when it runs, not when the preview opens. guard is
        // false because ConfirmPreviewAsync starts the revert guard itself.
        _pendingApply = () => ApplyRefreshCore(SelectedRefresh, guard: false);
        ShowPreview = true;
    }

    [RelayCommand]
    public void PreviewResolution()
    {
        if (SelectedMonitor is null || !AllowResolution)
            return;
        PreviewTitle = "Change Resolution";
        PreviewBody = $"Current: {SelectedMonitor.ResolutionLabel}\nNew: {SelectedResolution}\nMonitor: {SelectedMonitor.Name}\nRefresh: {SelectedMonitor.RefreshLabel}";
        _pendingApply = () => ApplyResolutionCore(guard: false);
        ShowPreview = true;
    }

    [RelayCommand]
    public void CancelPreview()
    {
        ShowPreview = false;
        // Hides both kinds of preview dialog and drops the pending change, so a later confirm does
        // nothing.
        ShowPresetPreview = false;
        _pendingApply = null;
    }

    [RelayCommand]
    public async Task ConfirmPreviewAsync()
    {
        ShowPreview = false;
        // The title is read before the closure runs, because it decides whether this change gets
        // the auto-revert countdown.
        var title = PreviewTitle;
        var apply = _pendingApply;
        // Cleared before running, so a second confirm cannot run the same change twice.
        _pendingApply = null;
        if (apply is null)
            return;

        // Only refresh and resolution changes get the countdown; profile restores and driver
        // settings run without it. On the UI thread the guard takes its snapshot right away, so it
        // records the mode from before the change.
        if (title is "Change Refresh Rate" or "Change Resolution")
            BeginRevertGuard();

        // The closure runs on the thread pool; the apply helpers send their results back through
        // Ui.
        await Task.Run(apply);
    }

    [RelayCommand]
    public async Task ToggleHdrAsync()
    {
        if (SelectedMonitor is null || !HdrWritable)
            return;
        // Busy stays true until the LoadAsync below clears it.
        Busy = true;
        // The new state is the opposite of what the last load reported for this monitor.
        bool enable = !SelectedMonitor.HdrEnabled;
        var result = await Task.Run(() => _display.SetHdr(SelectedMonitor, enable));
        Report(result.Succeeded, result.Message);
        await LoadAsync();
    }

    [RelayCommand]
    public void KeepChanges()
    {
        StopRevert();
        ShowRevert = false;
        _pendingRevert = null;
        Status = "Display change kept.";
    }

    [RelayCommand]
    public async Task RevertChangesAsync()
    {
        // The countdown stops first so a tick cannot start a second revert while this one runs.
        // When the countdown reaches zero it calls this method too.
        StopRevert();
        ShowRevert = false;
        if (_pendingRevert is null)
            return;

        var snap = _pendingRevert;
        _pendingRevert = null;
        Busy = true;
        var result = await Task.Run(() => _display.RestoreSnapshot(snap));
        // A verified restore gets a fixed message; otherwise the service's own message is shown.
        Report(result.Succeeded, result.Verified ? "Reverted to the previous display mode." : result.Message);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task RestoreSessionAsync()
    {
        if (_sessionStart is null)
            return;
        PreviewTitle = "Restore previous configuration";
        PreviewBody = $"Restore {_sessionStart.Name}: {_sessionStart.Width} × {_sessionStart.Height} @ {_sessionStart.RefreshHz} Hz";
        // Queued through the preview dialog like other changes. ConfirmPreviewAsync does not start
        // a revert countdown for this title.
        _pendingApply = () =>
        {
            var result = _restore.Restore(_sessionStart);
            Ui(() =>
            {
                Report(result.Succeeded, result.Message);
                _ = LoadAsync();
            });
        };
        ShowPreview = true;
        await Task.CompletedTask;
    }

    [RelayCommand]
    public async Task RestoreNamedSnapshotAsync(DisplaySnapshot? snap)
    {
        if (snap is null)
            return;
        PreviewTitle = "Restore profile";
        PreviewBody = $"Restore {snap.Name}: {snap.Width} × {snap.Height} @ {snap.RefreshHz} Hz";
        // Captures snap, so confirming restores the snapshot chosen when the dialog opened.
        _pendingApply = () =>
        {
            var result = _restore.Restore(snap);
            Ui(() =>
            {
                Report(result.Succeeded, result.Message);
                _ = LoadAsync();
            });
        };
        ShowPreview = true;
        await Task.CompletedTask;
    }

    [RelayCommand]
    public void SaveNamedSnapshot(string name)
    {
        if (SelectedMonitor is null)
            return;
        var label = string.IsNullOrWhiteSpace(name) ? SnapshotName : name;
        if (string.IsNullOrWhiteSpace(label))
            return;
        var snap = _display.Snapshot(SelectedMonitor, label);
        // Only settings marked Supported are stored, keyed by setting Key, so restoring the
        // snapshot covers only values this driver exposed.
        foreach (var s in NvidiaSettings.Where(x => x.Capability == SettingCapability.Supported))
            snap.NvidiaDwords[s.Key] = s.Current;
        _store.SaveSnapshot(snap);
        // Re-read from the store so the list matches what was persisted.
        Snapshots = _store.Snapshots();
        Status = $"Saved profile '{label}'.";
    }

    [RelayCommand]
    public void PreviewPreset(string? name)
    {
        if (!AllowPresets || SelectedMonitor is null)
            return;
        // The name is kept for ApplyPresetAsync, which reads it after the user confirms.
        PendingPreset = name!;
        PresetPreview = BuildPresetPreview(name!);
        ShowPresetPreview = true;
    }

    /// <summary>
    /// Applies the stored preset directly on the UI thread, inside a revert countdown that starts
    /// whatever the preset is. Driver writes go through ApplyIfSupported, so keys that admin
    /// blocks, that are not writable or that have unknown values are skipped. The finally clause
    /// reloads even if a step throws.
    /// </summary>
    [RelayCommand]
    public async Task ApplyPresetAsync()
    {
        ShowPresetPreview = false;
        if (SelectedMonitor is null)
            return;
        string name = PendingPreset;
        BeginRevertGuard();
        Busy = true;
        try
        {
            if ((name == "Fortnite Competitive" || name == "Recommended Gaming Display") && AllowRefresh)
            {
                // Target is the highest listed rate. Example: rates 60, 144 and 240 at 144 Hz give
                // 240 and a change; an empty list falls back to the current rate, which is equal,
                // so nothing changes.
                int target = SelectedMonitor.RefreshRates.DefaultIfEmpty(SelectedMonitor.RefreshHz).Max();
                if (target != SelectedMonitor.RefreshHz)
                    ApplyRefreshCore(target, guard: false);
            }

            if (AllowNvidia)
            {
                if (name == "Fortnite Competitive")
                {
                    // The same three values go to the global profile and, when allowed and
                    // present, to the game profile; each write is skipped unless the driver lists
                    // that value as an option.
                    ApplyIfSupported("Global", "vsync", 0x08416747);
                    ApplyIfSupported("Global", "lowlatency", 2);
                    ApplyIfSupported("Global", "power", 1);
                    if (AllowFortniteProfile && Gpu.FortniteProfileFound)
                    {
                        ApplyIfSupported("Fortnite", "vsync", 0x08416747);
                        ApplyIfSupported("Fortnite", "lowlatency", 2);
                        ApplyIfSupported("Fortnite", "power", 1);
                    }
                }
                else if (name == "Balanced")
                {
                    ApplyIfSupported("Global", "power", 0);
                }
            }
        }
        finally
        {
            // Reloads in every case so the page shows what the driver and display now report, and
            // clears Busy.
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task ApplyNvidiaPickAsync(NvidiaOptionPick? pick)
    {
        // Checks run in order: a pick exists and is writable, driver settings are allowed, the
        // game profile is allowed if targeted, and the admin flag for the key is set.
        if (pick is null || !pick.Setting.CanApply || !AllowNvidia)
            return;
        if (pick.Setting.Profile == "Fortnite" && !AllowFortniteProfile)
            return;
        if (!AdminAllows(pick.Setting.Key))
            return;

        PreviewTitle = pick.Setting.Name;
        PreviewBody = $"Profile: {pick.Setting.Profile}\nCurrent: {pick.Setting.CurrentLabel}\nNew: {pick.Option.Label}\n\n{pick.Setting.Description}";
        _pendingApply = () =>
        {
            // Stores the value from before the write, keyed by profile and id, just before
            // applying.
            _nvidiaBefore[$"{pick.Setting.Profile}:{pick.Setting.Id}"] = pick.Setting.Current;
            var result = _nvidia.Apply(pick.Setting.Profile, pick.Setting.Id, pick.Option.Value);
            Ui(() =>
            {
                // Success means the service read back the written value, not only that the call
                // returned.
                Report(result.Verified, result.Message);
                _ = LoadAsync();
            });
        };
        ShowPreview = true;
        await Task.CompletedTask;
    }

    [RelayCommand]
    public async Task ApplyCustomFpsAsync()
    {
        if (!AllowMaxFps)
            return;
        // Accepts 1 through 1000: 0 or 1001 are rejected with a message and nothing is written.
        if (CustomFps <= 0 || CustomFps > 1000)
        {
            Report(false, "FPS must be between 1 and 1000.");
            return;
        }
        // Unlike ApplyIfSupported, this does not check the value against the driver's option list,
        // so any in-range number can be written.
        var setting = NvidiaSettings.FirstOrDefault(s => s.Key == "maxfps");
        if (setting is null || !setting.CanApply)
        {
            Report(false, "Max Frame Rate is not writable on this driver.");
            return;
        }
        var result = await Task.Run(() => _nvidia.Apply("Global", setting.Id, (uint)CustomFps));
        Report(result.Verified, result.Message);
        await LoadAsync();
    }

    [RelayCommand]
    public void AskClearShaderCache()
    {
        if (!ShaderCacheAvailable || !AllowShaderCache)
            return;
        ShowShaderConfirm = true;
    }

    [RelayCommand]
    public void CancelShaderCache() => ShowShaderConfirm = false;

    [RelayCommand]
    public async Task ConfirmClearShaderCacheAsync()
    {
        ShowShaderConfirm = false;
        var result = await Task.Run(() => _nvidia.ClearShaderCache());
        Report(result.ok, result.message);
        // Re-reads the cache status after clearing so the label and button match the new state.
        var (available, label, _) = _nvidia.ShaderCacheStatus();
        ShaderCacheAvailable = available && AllowShaderCache;
        ShaderCacheStatus = label;
    }

    [RelayCommand]
    public async Task RetryNvidiaAsync()
    {
        // Busy stays true until the LoadAsync below clears it.
        Busy = true;
        await Task.Run(() => _nvidia.RetryInitialize());
        await LoadAsync();
    }

    [RelayCommand]
    public async Task ResetNvidiaProfileAsync()
    {
        if (!AllowNvidia)
            return;
        PreviewTitle = "Reset NVIDIA Profile";
        PreviewBody = "Restore the Global NVIDIA driver profile to the values the driver reports as default. This runs only if NVAPI exposes profile reset.";
        _pendingApply = () =>
        {
            var result = _nvidia.RestoreProfileDefaults("Global");
            Ui(() =>
            {
                Report(result.Succeeded, result.Message);
                _ = LoadAsync();
            });
        };
        ShowPreview = true;
        await Task.CompletedTask;
    }

    [RelayCommand]
    public void OpenWindowsDisplay()
    {
        try
        {
            // UseShellExecute is needed so the shell resolves the settings URI; a failure to
            // launch is reported, not thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:display") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Report(false, "Could not open Windows Display settings: " + ex.Message);
        }
    }

    [RelayCommand]
    public void LearnMore(string? topic)
    {
        // A null or unknown topic falls back to the general page explanation.
        var (title, body) = topic switch
        {
            "hdr" =>
                ("What is HDR?",
                 "High Dynamic Range expands brightness and color on displays that support it. brivolin only toggles HDR when Windows exposes DisplayConfig advanced color control. If this card is read-only, use Windows Display settings."),
            "vrr" =>
                ("Variable Refresh Rate",
                 "VRR / G-SYNC / FreeSync keeps the monitor in sync with the GPU. brivolin reports DXGI tearing support and only offers a toggle when a supported NVIDIA or Windows API can read and write it. On this build, VRR is informational unless a driver setting is actually readable."),
            "nvidia" =>
                ("NVIDIA Control API",
                 "Settings appear only after NVAPI DRS successfully reads them on this driver. If the API is unavailable, telemetry may still come from nvidia-smi. brivolin never invents a toggle."),
            "refresh" =>
                ("Refresh rate",
                 "Values come from EnumDisplaySettingsEx. Apply uses ChangeDisplaySettingsEx, then reads the mode back. A 15-second keep/revert dialog protects you if the picture is unusable."),
            _ =>
                ("Display & GPU",
                 "Every control on this page is capability-gated. Unsupported means the API did not expose it on this PC."),
        };
        LearnMoreTitle = title;
        LearnMoreBody = body;
        ShowLearnMore = true;
    }

    [RelayCommand]
    public void CloseLearnMore() => ShowLearnMore = false;

    /// <summary>
    /// Runs on the thread pool from ConfirmPreviewAsync or on the UI thread from ApplyPresetAsync;
    /// Ui handles both. A result that does not verify stops the countdown, so no revert runs for a
    /// change that did not take.
    /// </summary>
    private void ApplyRefreshCore(int hz, bool guard)
    {
        if (SelectedMonitor is null)
            return;
        if (guard)
            BeginRevertGuard();
        var result = _display.ApplyRefresh(SelectedMonitor.DeviceName, hz);
        Ui(() =>
        {
            Report(result.Verified, result.Message);
            if (!result.Verified)
                StopRevert();
            _ = LoadAsync();
        });
    }

    private void ApplyResolutionCore(bool guard)
    {
        if (SelectedMonitor is null)
            return;
        // Splits on the multiplication sign or the letter x. Example: "2560 x 1440" gives "2560 "
        // and " 1440", which parse after Trim; any extra text after the height fails the parse and
        // is reported.
        var parts = SelectedResolution.Split('×', 'x', 'X');
        if (parts.Length < 2 || !int.TryParse(parts[0].Trim(), out int w) || !int.TryParse(parts[1].Trim(), out int h))
        {
            Ui(() => Report(false, "Choose a resolution from the list Windows reported."));
            return;
        }
        if (guard)
            BeginRevertGuard();
        var result = _display.ApplyResolution(SelectedMonitor.DeviceName, w, h);
        Ui(() =>
        {
            Report(result.Verified, result.Message);
            if (!result.Verified)
                StopRevert();
            _ = LoadAsync();
        });
    }

    /// <summary>
    /// Writes one driver value only if admin allows the key, the chosen profile lists a writable
    /// setting with that key, and the value is one of its options. These checks let presets run on
    /// any hardware without writing unsupported values.
    /// </summary>
    private void ApplyIfSupported(string profile, string key, uint value)
    {
        if (!AdminAllows(key))
            return;
        var settings = profile == "Fortnite" ? FortniteSettings : NvidiaSettings;
        var setting = settings.FirstOrDefault(s => s.Key == key && s.CanApply);
        if (setting is null)
            return;
        // Only write a value the driver both reports and supports.
        if (!setting.Options.Any(o => o.Value == value) && key != "maxfps")
            return;
        // The write result is not checked here; ApplyPresetAsync's reload shows what the driver
        // kept.
        _nvidia.Apply(profile, setting.Id, value);
    }

    /// <summary>
    /// Snapshots the current mode and starts a 15-second countdown that reverts on its own unless
    /// KeepChanges is called. It runs through Ui, so on the UI thread it runs at once and the
    /// snapshot is taken before the change.
    /// </summary>
    private void BeginRevertGuard()
    {
        Ui(() =>
        {
            if (SelectedMonitor is null)
                return;
            _pendingRevert = _display.Snapshot(SelectedMonitor, "Auto revert");
            RevertSeconds = 15;
            RevertBody = "Applying new display settings...\nReverting automatically in:";
            ShowRevert = true;
            // Any earlier countdown is stopped and replaced, so only one timer counts down at a
            // time.
            _revertTimer?.Stop();
            _revertTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _revertTimer.Tick += async (_, _) =>
            {
                RevertSeconds--;
                // Example: 15 ticks one second apart bring the count from 15 to 0, then
                // RevertChangesAsync stops the timer and restores _pendingRevert.
                if (RevertSeconds <= 0)
                    await RevertChangesAsync();
            };
            _revertTimer.Start();
        });
    }

    private void StopRevert()
    {
        _revertTimer?.Stop();
        _revertTimer = null;
    }

    /// <summary>
    /// A null monitor clears the pickers to empty lists, 0 Hz and an empty resolution, and sets
    /// HdrWritable to false.
    /// </summary>
    private void BindMonitor(MonitorInfo? monitor)
    {
        RefreshRates = monitor?.RefreshRates ?? Array.Empty<int>();
        Resolutions = monitor?.Resolutions ?? Array.Empty<string>();
        SelectedRefresh = monitor?.RefreshHz ?? 0;
        SelectedResolution = monitor?.ResolutionLabel ?? "";
        HdrWritable = AllowHdr && monitor is not null
                                && monitor.HdrCapability == SettingCapability.Supported;
        // Started without waiting; LoadColorAsync's own generation check settles overlapping
        // loads.
        _ = LoadColorAsync(monitor);
    }

    /// <summary>
    /// Probes colour capabilities and current values for one monitor in the background and fills
    /// the sliders. _loadingColor stays set while the sliders are filled, so their change hooks do
    /// not send previews. Only the newest load, by _colorGen, writes its results, clears the flag
    /// and raises capability notifications.
    /// </summary>
    private async Task LoadColorAsync(MonitorInfo? monitor)
    {
        // A pending preview is dropped, since its values belong to the monitor or state being
        // replaced.
        _colorPreview.Stop();
        int gen = ++_colorGen;
        if (monitor is null || string.IsNullOrWhiteSpace(monitor.DeviceName))
        {
            _loadingColor = false;
            ColorCaps = new ColorCapabilities { Message = "No display is selected." };
            ColorCapabilityMessage = ColorCaps.Message;
            NotifyColor();
            return;
        }

        ColorStatus = "Loading...";
        string device = monitor.DeviceName;
        try
        {
            _loadingColor = true;
            var loaded = await Task.Run(() =>
            {
                var caps = _color.Probe(device);
                var values = _color.Read(device, caps);
                var profiles = _color.LoadProfiles();
                return (caps, values, profiles);
            });
            // A later load (another monitor or a reload) has started: its values win.
            if (gen != _colorGen)
                return;
            ColorCaps = loaded.caps;
            ColorBrightness = loaded.values.Brightness;
            ColorContrast = loaded.values.Contrast;
            ColorSaturation = loaded.values.Saturation;
            ColorGamma = loaded.values.Gamma;
            ColorTemperature = loaded.values.Temperature;
            ColorRed = loaded.values.Red;
            ColorGreen = loaded.values.Green;
            ColorBlue = loaded.values.Blue;
            // Both baselines start from what the display reports, so restoring previous before any
            // apply returns to the loaded values.
            _previousColor = DisplayColorService.Clone(loaded.values);
            _committedColor = DisplayColorService.Clone(loaded.values);
            SavedColorProfiles = loaded.profiles;
            ColorCapabilityMessage = ColorCaps.Message;
            ColorStatus = ColorCaps.Message;
        }
        catch
        {
            // A newer load has already taken over, so this error is not shown.
            if (gen != _colorGen)
                return;
            ColorCaps = new ColorCapabilities { Message = "Unable to detect" };
            ColorCapabilityMessage = ColorCaps.Message;
            ColorStatus = "Unavailable";
        }
        finally
        {
            if (gen == _colorGen)
            {
                _loadingColor = false;
                NotifyColor();
            }
        }
    }

    /// <summary>
    /// Starts a colour reload without waiting for it.
    /// </summary>
    private void LoadColor(MonitorInfo? monitor) => _ = LoadColorAsync(monitor);

    /// <summary>
    /// Generated hooks run on every slider change; each restarts the debounce timer.
    /// </summary>
    partial void OnColorBrightnessChanged(int value) => ScheduleColorPreview();
    partial void OnColorContrastChanged(int value) => ScheduleColorPreview();
    partial void OnColorSaturationChanged(int value) => ScheduleColorPreview();
    partial void OnColorGammaChanged(double value) => ScheduleColorPreview();
    partial void OnColorTemperatureChanged(int value) => ScheduleColorPreview();
    partial void OnColorRedChanged(int value) => ScheduleColorPreview();
    partial void OnColorGreenChanged(int value) => ScheduleColorPreview();
    partial void OnColorBlueChanged(int value) => ScheduleColorPreview();

    /// <summary>
    /// Builds the values to send from the sliders. Digital vibrance mirrors the saturation slider
    /// on a 0–100 scale, then Clamp fits every value to what ColorCaps allows.
    /// </summary>
    private ColorValues CurrentColor()
    {
        var values = new ColorValues
        {
            Brightness = ColorBrightness,
            Contrast = ColorContrast,
            Saturation = ColorSaturation,
            Gamma = ColorGamma,
            Temperature = ColorTemperature,
            Red = ColorRed,
            Green = ColorGreen,
            Blue = ColorBlue,
            DigitalVibrance = ColorSaturation,
            VibranceMin = 0,
            VibranceMax = 100,
        };
        DisplayColorService.Clamp(values, ColorCaps);
        return values;
    }

    private void ScheduleColorPreview()
    {
        // Skips the preview while sliders are being filled, with no monitor, or when the display
        // cannot preview live.
        if (_loadingColor || SelectedMonitor is null || !ColorCaps.LivePreview)
            return;
        _colorPreview.Stop();
        _colorPreview.Start();
    }

    private void PreviewColorNow()
    {
        if (SelectedMonitor is null || !ColorCaps.LivePreview || _previewBusy)
            return;
        string device = SelectedMonitor.DeviceName;
        var values = CurrentColor();
        // Device, values and capabilities are captured on the UI thread before the background
        // call.
        var caps = ColorCaps;
        _previewBusy = true;
        Task.Run(() =>
        {
            try
            {
                var result = _color.Preview(device, values, caps);
                // Only failures with a message are shown; a successful preview leaves the status
                // unchanged.
                if (!result.Succeeded && !string.IsNullOrWhiteSpace(result.Message))
                    Ui(() => ColorStatus = result.Message);
            }
            catch
            {
                Ui(() => ColorStatus = "Unavailable");
            }
            finally
            {
                // Cleared in finally, so an exception cannot block all later previews.
                _previewBusy = false;
            }
        });
    }

    /// <summary>
    /// Commits the slider values to the display. Busy blocks a second apply while one runs. If
    /// Apply throws, the previous committed values are written back and the exception is not
    /// rethrown.
    /// </summary>
    [RelayCommand]
    public async Task ApplyColor()
    {
        if (SelectedMonitor is null || Busy)
            return;
        string device = SelectedMonitor.DeviceName;
        var incoming = CurrentColor();
        var caps = ColorCaps;
        var previous = _previousColor;
        Busy = true;
        try
        {
            var result = await Task.Run(() =>
            {
                try
                {
                    return _color.Apply(device, incoming, caps);
                }
                catch
                {
                    try { _color.RestorePrevious(device, previous, caps); } catch { }
                    return new ColorApplyResult { Succeeded = false, Message = "Unavailable" };
                }
            });
            if (result.Succeeded)
            {
                // The baselines move one step: the values committed before become the previous
                // values, and the incoming values become the committed ones. A failed apply leaves
                // both as they were.
                _previousColor = DisplayColorService.Clone(_committedColor);
                _committedColor = DisplayColorService.Clone(incoming);
            }
            ColorStatus = result.Message;
            LastResult = result.Message;
            LastSucceeded = result.Succeeded;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public void ResetColorDefault()
    {
        if (SelectedMonitor is null)
            return;
        // Runs on the UI thread; the reload then fills the sliders with whatever the display now
        // reports.
        var result = _color.RestoreDefault(SelectedMonitor.DeviceName);
        ColorStatus = result.Message;
        LoadColor(SelectedMonitor);
    }

    [RelayCommand]
    public void RestorePreviousColor()
    {
        if (SelectedMonitor is null)
            return;
        var result = _color.RestorePrevious(SelectedMonitor.DeviceName, _previousColor, ColorCaps);
        ColorStatus = result.Message;
        LoadColor(SelectedMonitor);
    }

    [RelayCommand]
    public void ApplyColorPreset(string? name)
    {
        if (SelectedMonitor is null || string.IsNullOrWhiteSpace(name))
            return;
        // "Custom" only renames the profile and leaves the sliders untouched.
        if (name.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            ColorProfileName = "Custom";
            return;
        }
        var presets = _color.BuiltInPresets(ColorCaps);
        var preset = presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
            return;

        // Suppresses the eight hook previews while values are set; a single preview is scheduled
        // at the end.
        _loadingColor = true;
        ColorBrightness = preset.Values.Brightness;
        ColorContrast = preset.Values.Contrast;
        // A preset with saturation 0 or below uses its digital vibrance value for the saturation
        // slider.
        ColorSaturation = preset.Values.Saturation > 0 ? preset.Values.Saturation : preset.Values.DigitalVibrance;
        ColorGamma = preset.Values.Gamma;
        ColorTemperature = preset.Values.Temperature;
        ColorRed = preset.Values.Red;
        ColorGreen = preset.Values.Green;
        ColorBlue = preset.Values.Blue;
        ColorProfileName = preset.Name;
        _loadingColor = false;
        ColorStatus = preset.Name switch
        {
            "Gaming" or "FPS" or "Competitive" =>
                "Optimized display profile for gaming visibility. This does not claim a frame-rate increase.",
            "Default" => "Windows/display baseline color values.",
            _ => preset.Name + " profile loaded. Apply to keep it.",
        };
        ScheduleColorPreview();
    }

    [RelayCommand]
    public void SetColorTemperaturePreset(string? name)
    {
        if (!TemperatureSupported)
            return;
        // Cool sets 32, warm sets 68, and null or any other name sets the neutral 50; the change
        // hook then schedules a preview.
        ColorTemperature = (name ?? "").ToLowerInvariant() switch
        {
            "cool" => 32,
            "warm" => 68,
            _ => 50,
        };
    }

    [RelayCommand]
    public void SaveColorProfile()
    {
        // A blank name saves under "Custom". Names are matched ignoring case, so "gaming"
        // overwrites an existing "Gaming" entry in place.
        string name = string.IsNullOrWhiteSpace(ColorProfileName) ? "Custom" : ColorProfileName.Trim();
        var list = SavedColorProfiles.ToList();
        var existing = list.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new ColorProfile { Name = name };
            list.Add(existing);
        }
        existing.Values = CurrentColor();
        _color.SaveProfiles(list);
        // The list is saved first, then published, so the picker shows what was written.
        SavedColorProfiles = list;
        ColorStatus = $"Saved display profile '{name}' for this PC.";
    }

    [RelayCommand]
    public void ApplySavedColorProfile(ColorProfile? profile)
    {
        if (profile is null)
            return;
        // Resets the name to "Custom" before copying the saved values, then the name is set to the
        // profile's own.
        ApplyColorPreset("Custom");
        _loadingColor = true;
        ColorBrightness = profile.Values.Brightness;
        ColorContrast = profile.Values.Contrast;
        ColorSaturation = profile.Values.Saturation;
        ColorGamma = profile.Values.Gamma;
        ColorTemperature = profile.Values.Temperature;
        ColorRed = profile.Values.Red;
        ColorGreen = profile.Values.Green;
        ColorBlue = profile.Values.Blue;
        ColorProfileName = profile.Name;
        _loadingColor = false;
        ScheduleColorPreview();
        // Unlike a preset, a saved profile is committed at once without waiting for the user to
        // press Apply.
        _ = ApplyColor();
    }

    /// <summary>
    /// The capability flags and hints are computed from ColorCaps, so replacing ColorCaps does not
    /// notify the view on its own.
    /// </summary>
    private void NotifyColor()
    {
        OnPropertyChanged(nameof(BrightnessSupported));
        OnPropertyChanged(nameof(ContrastSupported));
        OnPropertyChanged(nameof(SaturationSupported));
        OnPropertyChanged(nameof(GammaSupported));
        OnPropertyChanged(nameof(TemperatureSupported));
        OnPropertyChanged(nameof(RgbSupported));
        OnPropertyChanged(nameof(BrightnessHint));
        OnPropertyChanged(nameof(ContrastHint));
        OnPropertyChanged(nameof(SaturationHint));
        OnPropertyChanged(nameof(GammaHint));
        OnPropertyChanged(nameof(TemperatureHint));
        OnPropertyChanged(nameof(RgbHint));
    }

    private void RefreshTelemetry()
    {
        // Skipped while a load or apply runs so the two do not read the driver at the same time.
        if (Busy)
            return;
        _ = Task.Run(() =>
        {
            var gpu = _nvidia.ReadInfo();
            // Assigned on the UI thread because Gpu is a bound property.
            Ui(() => Gpu = gpu);
        });
    }

    private void DetectPreferredGpu()
    {
        ApplyPreferredGpu(_display.VideoAdapters());
    }

    /// <summary>
    /// Example: two adapters give the joined list with the hint, one non-empty name gives the
    /// single-GPU label, and an empty list or empty name gives "Unavailable".
    /// </summary>
    private void ApplyPreferredGpu(IReadOnlyList<string> names)
    {
        PreferredGpuSupported = names.Count > 1;
        PreferredGpu = PreferredGpuSupported
            ? string.Join(" · ", names) + " — use Windows GpuPreference (High performance) from Optimizer GPU modules when the game exe is present."
            : names.FirstOrDefault() is { Length: > 0 } single
                ? single + " (single GPU — preferred GPU does not apply)"
                : "Unavailable";
    }

    /// <summary>
    /// Builds the confirm text for a preset from the same checks ApplyPresetAsync uses, so the
    /// listed changes are the ones that would be written.
    /// </summary>
    private string BuildPresetPreview(string name)
    {
        if (SelectedMonitor is null)
            return "No monitor selected.";
        var lines = new List<string>
        {
            name,
            "",
            name == "Fortnite Competitive"
                ? "A configurable preset focused on responsiveness and consistent gaming behavior using settings supported by your hardware and driver."
                : "Applies only settings this PC actually supports.",
            "",
        };

        if (name is "Fortnite Competitive" or "Recommended Gaming Display")
        {
            // Uses the same highest-rate rule as ApplyPresetAsync; the line is left out when
            // already at that rate or when refresh changes are blocked.
            int target = SelectedMonitor.RefreshRates.DefaultIfEmpty(SelectedMonitor.RefreshHz).Max();
            if (target != SelectedMonitor.RefreshHz && AllowRefresh)
                lines.Add($"Refresh Rate: {SelectedMonitor.RefreshHz} → {target}");
        }
        if (name == "Fortnite Competitive")
        {
            DescribeNvidia(lines, "vsync", "Force off");
            DescribeNvidia(lines, "lowlatency", "Ultra");
            DescribeNvidia(lines, "power", "Prefer maximum performance");
        }
        else if (name == "Balanced")
        {
            lines.Add($"Keep current mode: {SelectedMonitor.ResolutionLabel} @ {SelectedMonitor.RefreshLabel}");
            DescribeNvidia(lines, "power", "Adaptive");
        }
        // The header is always four lines: name, blank, description, blank. A count of 4 or less
        // means no change was added, for example a balanced preset with no monitor lines added.
        if (lines.Count <= 4)
            lines.Add("No supported changes are available on this hardware.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Adds a line only for a writable global setting that admin allows; the game profile is not
    /// listed here.
    /// </summary>
    private void DescribeNvidia(List<string> lines, string key, string target)
    {
        if (!AdminAllows(key))
            return;
        var setting = NvidiaSettings.FirstOrDefault(x => x.Key == key && x.CanApply);
        if (setting is null)
            return;
        lines.Add($"{setting.Name}: {setting.CurrentLabel} → {target}");
    }

    private void RebuildRows()
    {
        NvidiaRows = Wrap(NvidiaSettings);
        FortniteRows = AllowFortniteProfile ? Wrap(FortniteSettings) : Array.Empty<NvidiaSettingRow>();
    }

    private IReadOnlyList<NvidiaSettingRow> Wrap(IReadOnlyList<NvidiaDrsSetting> settings)
    {
        // Settings blocked by admin are left out; each remaining setting gets one pick per driver
        // option, in the driver's order.
        return settings
            .Where(s => AdminAllows(s.Key))
            .Select(s => new NvidiaSettingRow
            {
                Setting = s,
                Picks = s.Options.Select(o => new NvidiaOptionPick { Setting = s, Option = o }).ToList(),
            })
            .ToList();
    }

    /// <summary>
    /// Maps setting keys to admin flags. Example: "prerender" and "lowlatency" both follow
    /// AllowLowLatency, and any unlisted key is allowed.
    /// </summary>
    private bool AdminAllows(string key) => key switch
    {
        "lowlatency" or "prerender" => AllowLowLatency,
        "power" => AllowPower,
        "vsync" => AllowVsync,
        "maxfps" => AllowMaxFps,
        "texture" => AllowTexture,
        "shadercache" => AllowShaderCache,
        "threaded" => AllowThreaded,
        _ => true,
    };

    /// <summary>
    /// Reports each result in one place: "Applied — " or "Failed — " plus the message goes into
    /// LastResult and Status, and History is re-read so the new entry shows.
    /// </summary>
    private void Report(bool ok, string message)
    {
        LastSucceeded = ok;
        LastResult = (ok ? "Applied — " : "Failed — ") + message;
        Status = LastResult;
        History = _store.History();
    }

    /// <summary>
    /// Raises change events for the computed properties that depend on monitors, selection, rows
    /// and admin flags, and recomputes HdrWritable because AllowHdr may have changed.
    /// </summary>
    private void NotifyDerived()
    {
        OnPropertyChanged(nameof(CurrentDisplayLine));
        OnPropertyChanged(nameof(NvidiaApiUnavailable));
        OnPropertyChanged(nameof(ShowMonitorPicker));
        OnPropertyChanged(nameof(NvidiaPerformance));
        OnPropertyChanged(nameof(NvidiaLatency));
        OnPropertyChanged(nameof(NvidiaDisplaySettings));
        OnPropertyChanged(nameof(NvidiaOther));
        HdrWritable = AllowHdr && SelectedMonitor is not null
                               && SelectedMonitor.HdrCapability == SettingCapability.Supported;
    }

    /// <summary>
    /// Runs the action at once on the UI thread, or queues it there at Background priority from
    /// other threads. With no running Application, the action is dropped.
    /// </summary>
    private static void Ui(Action action)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null)
            return;
        if (d.CheckAccess())
            action();
        else
            d.BeginInvoke(action, DispatcherPriority.Background);
    }
}

/// <summary>One NVIDIA setting with a pick per option the driver reports.</summary>
public sealed class NvidiaSettingRow
{
    public NvidiaDrsSetting Setting { get; init; } = new();
    /// <summary>
    /// One entry per option in the setting, built by Wrap.
    /// </summary>
    public IReadOnlyList<NvidiaOptionPick> Picks { get; init; } = Array.Empty<NvidiaOptionPick>();
}

/// <summary>The command parameter of ApplyNvidiaPick: a setting and the option chosen for it.</summary>
public sealed class NvidiaOptionPick
{
    /// <summary>
    /// The same setting object as the row's, so the command can check CanApply, Profile and Key
    /// from the pick alone.
    /// </summary>
    public NvidiaDrsSetting Setting { get; init; } = new();
    public NvidiaDrsOption Option { get; init; } = new();
}
