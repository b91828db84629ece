/*
 * Responds to changes in the shell's observable properties by recomputing dependent flags and
 * labels, restarting debounce timers, saving settings and pushing crosshair styles.
 * CommunityToolkit generates the partial OnXChanged hooks, which run after each property's new
 * value is stored. Many handlers just forward to a shared routine such as PushLiveStyle,
 * PersistMotion, ApplyDisplayFilter, FilterApps or RefreshDonationPicks, so groups of properties
 * share one refresh path. Crosshair handlers do nothing while _crosshairReady is false. Page
 * changes start and stop the live timer, GPU telemetry and log timer.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private bool donationBusy;

    [ObservableProperty]
    private bool donationLeadersUnavailable;

    [ObservableProperty]
    private BitmapImage? wallpaperPreview;

    /// <summary>
    /// NotifyPropertyChangedFor also raises a change for WallpaperCanRestore, so bindings re-read
    /// it whenever this flag or wallpaperHasPrevious changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WallpaperCanRestore))]
    private bool wallpaperBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WallpaperCanRestore))]
    private bool wallpaperHasPrevious;

    /// <summary>
    /// Defaults to true only when running on Windows.
    /// </summary>
    [ObservableProperty]
    private bool wallpaperMultiMonitor = OperatingSystem.IsWindows();

    /// <summary>
    /// The connection error shows only while offline and off the auth shell; OnIsOfflineChanged
    /// applies the same rule from the other side, so both handlers must stay in step.
    /// </summary>
    partial void OnShowAuthShellChanged(bool value) => ShowConnectionError = IsOffline && !value;

    // Email gets a live "looks like an email" check.
    partial void OnEmailChanged(string? value)
    {
        // Null, empty or whitespace input clears the hint and uses the neutral brush instead of
        // showing an error while the field is blank.
        if (string.IsNullOrWhiteSpace(value))
        {
            EmailLooksValid = false;
            EmailHint = string.Empty;
            EmailHintBrush = "#B7C6E4";
            return;
        }

        EmailLooksValid = LooksLikeEmail(value);
        EmailHint = EmailLooksValid ? "Valid email" : "Please enter a valid email address.";
        EmailHintBrush = EmailLooksValid ? "#34D399" : "#F87171";
    }

    partial void OnPasswordChanged(string? value)
    {
        PasswordEmpty = string.IsNullOrEmpty(value);
        // The watermark shows only when the box is empty and the password is hidden;
        // OnShowPasswordChanged recomputes it with the same rule.
        PasswordWatermarkVisible = PasswordEmpty && !ShowPassword;
        // PasswordMeetsMinimum is a computed property with no setter of its own, so its change
        // notification is raised here.
        OnPropertyChanged(nameof(PasswordMeetsMinimum));
    }

    partial void OnAdminUnlockedChanged(bool value)
    {
        // Maintenance shows only in maintenance mode for a user who is not admin-unlocked.
        ShowMaintenance = MaintenanceMode && !value;
    }

    partial void OnAdminUserQueryChanged(string? value)
    {
        // Reset to page 1.
        AdminUserPage = 1;
        ApplyAdminUserFilter();
    }

    partial void OnAdminUserFilterChanged(string? value)
    {
        AdminUserPage = 1;
        // Any pending debounced search is cancelled because a filter change searches at once;
        // otherwise the debounce could fire a second, redundant search.
        _adminSearchDebounce.Stop();
        SearchAdminUsersAsync();
    }

    partial void OnCurrentOfferChanged(OfferDto? value) =>
        OnPropertyChanged(nameof(CheckoutButtonLabel));

    partial void OnCommandQueryChanged(string? value)
    {
        // Stop followed by Start restarts the interval, so a search runs only after typing pauses
        // for a full interval.
        _commandSearchDebounce.Stop();
        _commandSearchDebounce.Start();
    }

    partial void OnSelectedCrosshairMonitorChanged(OverlayMonitor? value)
    {
        // No monitor or crosshair not ready means nothing is saved or pushed.
        if (value is null || !_crosshairReady)
        {
            return;
        }

        PersistCrosshairSettings();
        PushLiveStyle();
        RefreshCrosshairStatusLabels();
    }

    partial void OnCrosshairHotkeyEnabledChanged(bool value)
    {
        if (!_crosshairReady)
        {
            return;
        }

        RegisterCrosshairHotkey();
        PersistCrosshairSettings();
        RefreshCrosshairStatusLabels();
    }

    partial void OnCrosshairSizeChanged(int value) => PushLiveStyle();
    partial void OnCrosshairOpacityChanged(int value) => PushLiveStyle();
    partial void OnCrosshairThicknessChanged(int value) => PushLiveStyle();
    partial void OnCrosshairGapChanged(int value) => PushLiveStyle();
    partial void OnCrosshairLengthChanged(int value) => PushLiveStyle();
    partial void OnCrosshairOutlineThicknessChanged(int value) => PushLiveStyle();
    partial void OnCrosshairDotSizeChanged(int value) => PushLiveStyle();
    partial void OnCrosshairRotationChanged(double value) => PushLiveStyle();
    partial void OnCrosshairOffsetXChanged(int value) => PushLiveStyle();
    partial void OnCrosshairOffsetYChanged(int value) => PushLiveStyle();
    /// <summary>
    /// Channel changes go through SyncRgbToHex instead of PushLiveStyle directly.
    /// </summary>
    partial void OnCrosshairRedChanged(int value) => SyncRgbToHex();
    partial void OnCrosshairGreenChanged(int value) => SyncRgbToHex();
    partial void OnCrosshairBlueChanged(int value) => SyncRgbToHex();
    partial void OnCrosshairOutlineChanged(bool value) => PushLiveStyle();
    partial void OnCrosshairCenterDotChanged(bool value) => PushLiveStyle();

    partial void OnCrosshairColorHexChanged(string? value)
    {
        if (!_crosshairReady)
        {
            return;
        }

        // An unparsable hex value is ignored and the RGB channels keep their current values.
        if (!CrosshairCatalog.TryParseColor(value, out var red, out var green, out var blue))
        {
            return;
        }

        // _crosshairReady stays false while all three channels are written, and a single
        // PushLiveStyle follows once they are set.
        _crosshairReady = false;
        CrosshairRed = red;
        CrosshairGreen = green;
        CrosshairBlue = blue;
        _crosshairReady = true;
        PushLiveStyle();
    }

    partial void OnCrosshairHotkeyChanged(string? value)
    {
        if (!_crosshairReady)
        {
            return;
        }

        // The hotkey is registered again before saving, so the saved settings and status labels
        // reflect the new key.
        RegisterCrosshairHotkey();
        PersistCrosshairSettings();
        RefreshCrosshairStatusLabels();
    }

    partial void OnSelectedAdminCrosshairChanged(AdminCrosshairItem? value)
    {
        if (value is not null)
        {
            // A null selection leaves the crosshair editor bound to its previous item.
            BindAdminCrosshair(value);
        }
    }

    partial void OnSelectedAnnouncementChanged(Announcement value)
    {
        // Selecting an announcement fills the editor that Save and Delete read. A list reload
        // clears the selection (null) and leaves the editor as it is.
        if (value is null) return;
        AdminContentId = value.Id;
        AdminContentTitle = value.Title;
        AdminContentBody = value.Body;
        // Active announcements get the first status label and inactive ones get the second.
        AdminContentStatus = value.Active ? "منشور" : "قيد المراجعة";
        AdminContentAudience = value.Audience;
        // Dates are written as yyyy-MM-dd. A missing start or end date becomes an empty string.
        AdminContentStart = value.StartsAt?.ToString("yyyy-MM-dd") ?? string.Empty;
        AdminContentEnd = value.EndsAt?.ToString("yyyy-MM-dd") ?? string.Empty;
        AdminContentError = null;
    }

    /// <summary>The catalog editor shows the selected tweak; no selection leaves it empty for a new one.</summary>
    partial void OnSelectedCatalogTweakChanged(AdminCatalogTweak? value)
    {
        EditorTitle = value?.Name ?? string.Empty;
        EditorDescription = value?.Description ?? string.Empty;
        EditorCategory = value?.Category ?? string.Empty;
        // With no selection the editor defaults to active, ready for a new tweak.
        EditorIsActive = value?.Enabled ?? true;
    }

    partial void OnSelectedCategoryChanged(AdminCategoryDto? value)
    {
        // The same editor shows the selected category; a list reload (null) leaves it as it is.
        if (value is null) return;
        // Only title and description are shared with the category; category and active flag keep
        // their previous values.
        EditorTitle = value.Name;
        EditorDescription = value.Description;
    }

    partial void OnCurrentPageChanged(string? value)
    {
        // Cards are published before the auth-shell check, so this step runs even while the auth
        // shell is shown.
        PublishActiveOptimizerCards();
        if (ShowAuthShell)
        {
            return;
        }

        // The live timer runs only on Dashboard and GPU telemetry only on Display; leaving either
        // page stops it.
        if (value == "Dashboard")
        {
            _liveTimer.Start();
        }
        else
        {
            _liveTimer.Stop();
        }

        if (value == "Display")
        {
            DisplayGpu.StartTelemetry();
        }
        else
        {
            DisplayGpu.StopTelemetry();
        }

        // Leaving Admin stops the log timer, but arriving there does not start it.
        if (value != "Admin")
        {
            _logTimer.Stop();
        }
    }

    partial void OnIsOfflineChanged(bool value) => ShowConnectionError = value && !ShowAuthShell;

    partial void OnSelectedProfileChanged(string? value) => RefreshCatalogAsync();

    partial void OnSelectedOptimizerChanged(OptimizerRow? value)
    {
        if (value is null)
        {
            return;
        }

        // Builds a multi-line detail text from the optimization's metadata followed by the
        // detection's current state, recommended state and message.
        DetailText = $"{value.Optimization.Name}\n{value.Optimization.Description}\n\nRisk: {value.Optimization.RiskLevel}\nAdmin: {value.Optimization.RequiresAdministrator}\nRestart: {value.Optimization.RequiresRestart}\nExperimental: {value.Optimization.IsExperimental}\nPremium: {value.Optimization.IsPremium}\n\nCurrent: {value.Detection.CurrentState}\nRecommended: {value.Detection.RecommendedState}\n{value.Detection.Message}";
    }

    partial void OnOptimizerCategoryChanged(string? value) => ApplyDisplayFilter();
    partial void OnTweakQueryChanged(string? value) => ApplyDisplayFilter();
    partial void OnTweakFilterChanged(string? value) => ApplyDisplayFilter();
    partial void OnTweakSortChanged(string? value) => ApplyDisplayFilter();

    partial void OnAutoCleanRamChanged(bool value)
    {
        // The store gets the new value before settings are saved and before the auto-clean timer
        // is started or stopped.
        FreeSlotStore.AutoCleanRam = value;
        PersistMotion();
        if (value)
        {
            _ramAutoTimer.Start();
            return;
        }

        _ramAutoTimer.Stop();
    }

    partial void OnAmbientMotionEnabledChanged(bool value) => PersistMotion();

    partial void OnReducedMotionChanged(bool value)
    {
        // The runtime store gets the new reduced-motion value before it is saved.
        FreeSlotStore.RuntimeReducedMotion = value;
        PersistMotion();
    }

    // Collapsed side rail is 76 wide, expanded 240.
    partial void OnSidebarCollapsedChanged(bool value) => SidebarWidth = value ? 76 : 240;

    partial void OnNewPasswordChanged(string? value) => OnPropertyChanged(nameof(NewPasswordMeetsMinimum));

    partial void OnMotionIntensityChanged(string? value) => PersistMotion();
    partial void OnPageTransitionsEnabledChanged(bool value) => PersistMotion();
    partial void OnTextAnimationsEnabledChanged(bool value) => PersistMotion();
    partial void OnCardAnimationsEnabledChanged(bool value) => PersistMotion();
    partial void OnBackgroundEffectsEnabledChanged(bool value) => PersistMotion();

    partial void OnShowPasswordChanged(bool value)
    {
        PasswordToggleLabel = value ? "Hide" : "Show";
        PasswordWatermarkVisible = PasswordEmpty && !value;
    }

    partial void OnAuthBusyChanged(bool value)
    {
        // Each sign-in provider is usable only when it is configured and no auth request is in
        // progress.
        GoogleCanUse = GoogleConfigured && !value;
        DiscordCanUse = DiscordConfigured && !value;
    }

    partial void OnAppQueryChanged(string? value)
    {
        // The timer is created on the first query change with a 280 ms interval and reused after
        // that.
        _appQueryDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // the query changes.
        _appQueryDebounce.Tick -= AppQueryDebounced;
        _appQueryDebounce.Tick += AppQueryDebounced;
        _appQueryDebounce.Stop();
        _appQueryDebounce.Start();
    }

    partial void OnAppFilterChanged(string? value) => FilterApps();
    partial void OnAppSortChanged(string? value) => FilterApps();
    partial void OnLauncherQueryChanged(string? value) => FilterLaunchers();
    partial void OnLauncherFilterChanged(string? value) => FilterLaunchers();

    /// <summary>
    /// Changing the presets, the chosen amount or the custom text all refresh the donation picks.
    /// </summary>
    partial void OnDonationPresetsChanged(IReadOnlyList<decimal> value) => RefreshDonationPicks();
    partial void OnDonationAmountChanged(decimal value) => RefreshDonationPicks();
    partial void OnDonationCustomChanged(string? value) => RefreshDonationPicks();
}
