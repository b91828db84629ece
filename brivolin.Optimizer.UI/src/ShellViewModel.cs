/*
 * Runs the crosshair overlay page of a WPF shell view model. It loads saved settings, lists
 * monitors, builds the preset, managed and custom crosshair cards, and starts or stops the overlay
 * through the _crosshair service. Page load and overlay restore run the same ordered setup:
 * settings come before monitors and cards so that the saved monitor and selection can be matched.
 * _crosshairReady is set only at the end, so SyncRgbToHex does nothing while values are being
 * filled in. Premium access is re-read from stored tokens before each gated action, and a gated
 * card opens the premium prompt instead of being applied. The admin commands edit the server-side
 * crosshair library and reload it after each change that succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    public IReadOnlyList<string> CrosshairColorPresets => CrosshairCatalog.ColorPresets;
    public IReadOnlyList<string> CrosshairHotkeys => CrosshairCatalog.HotkeyChoices;

    /// <summary>
    /// Adding a custom image needs premium access and no apply in progress. Because this value is
    /// computed, ApplyCrosshairAsync raises its change notice in its finally block.
    /// </summary>
    public bool CrosshairCanAddCustom => CrosshairIsPro && !CrosshairBusy;

    /// <summary>
    /// Shows Active only when the enabled flag and the overlay service's IsShowing both hold, so a
    /// stopped overlay reads Disabled even if the flag is set.
    /// </summary>
    public string CrosshairOverlayState =>
        CrosshairEnabled && _crosshair.IsShowing ? "Active" : "Disabled";

    /// <summary>
    /// Tokens are reloaded on every read. Any access value other than Premium or Admin is shown as
    /// Free.
    /// </summary>
    public string CrosshairAccessLabel => _entitlements.Access(_tokens.Load()) switch
    {
        CrosshairAccess.Premium => "Premium",
        CrosshairAccess.Admin => "Admin",
        _ => "Free"
    };

    public string CrosshairMonitorLabel => SelectedCrosshairMonitor?.Label ?? "—";
    public string CrosshairSelectedName => SelectedCrosshair?.Name ?? "Classic Dot";
    public string CrosshairHotkeyLabel => CrosshairHotkeyEnabled ? CrosshairHotkey : "Off";

    public string CrosshairCompatNote =>
        "Works with Windowed and Borderless. Exclusive fullscreen and some anti-cheat overlays may "
        + "hide third-party windows. brivolin never injects into games.";

    /// <summary>
    /// Does the local setup synchronously, then returns the task that fetches managed crosshairs,
    /// so the page works from cached data before the network call ends. Settings must load before
    /// RefreshCrosshairMonitors, which falls back to the saved device name. Both card lists must be
    /// built before RestoreCrosshairSelection, which searches them. Unlike RestoreCrosshairOverlay,
    /// this method does not start or stop the overlay.
    /// </summary>
    internal Task LoadCrosshairPageAsync(CancellationToken cancellationToken)
    {
        RefreshCrosshairAccess();
        _crosshairSettings = CrosshairLocalStore.LoadSettings();
        ApplySettingsToUi(_crosshairSettings);
        RefreshCrosshairMonitors();
        BuildCrosshairLibrary();
        AddManagedCrosshairCards(CrosshairLocalStore.LoadLibraryCache());
        RefreshCustomCrosshairCards();
        RestoreCrosshairSelection();
        RefreshCrosshairLocks();
        PushLiveStyle();
        _crosshair.SetDisplayChangeHandler(OnCrosshairDisplayChanged);
        RegisterCrosshairHotkey();
        // Set only after every UI value is filled, so the color setters above do not each
        // recompute the hex and push a style.
        _crosshairReady = true;
        RefreshCrosshairStatusLabels();
        return LoadManagedCrosshairsAsync(cancellationToken);
    }

    /// <summary>
    /// Repeats the page setup without the network fetch, then turns the overlay on or off to match
    /// the saved Enabled flag. Any exception turns the overlay off and shows a status message
    /// instead of propagating.
    /// </summary>
    internal void RestoreCrosshairOverlay()
    {
        try
        {
            RefreshCrosshairAccess();
            _crosshairSettings = CrosshairLocalStore.LoadSettings();
            ApplySettingsToUi(_crosshairSettings);
            RefreshCrosshairMonitors();
            BuildCrosshairLibrary();
            AddManagedCrosshairCards(CrosshairLocalStore.LoadLibraryCache());
            RefreshCustomCrosshairCards();
            RestoreCrosshairSelection();
            RefreshCrosshairLocks();
            PushLiveStyle();
            _crosshair.SetDisplayChangeHandler(OnCrosshairDisplayChanged);
            RegisterCrosshairHotkey();
            _crosshairReady = true;

            if (_crosshairSettings.Enabled)
            {
                // Not awaited; ApplyCrosshairAsync catches its own failures and reports them
                // through CrosshairStatus.
                _ = ApplyCrosshairAsync(SelectedCrosshair);
            }
            else
            {
                _crosshair.StopOverlay();
            }

            RefreshCrosshairStatusLabels();
        }
        catch
        {
            CrosshairStatus = "The overlay could not be restored.";
            CrosshairEnabled = false;
            _crosshair.StopOverlay();
        }
    }

    public void ShutdownCrosshair()
    {
        try
        {
            _crosshair.DisposeOverlay();
        }
        catch
        {
            // Application exit may already be tearing down WPF.
        }
    }

    [RelayCommand]
    public async Task ApplyCrosshairAsync(CrosshairCard? card)
    {
        // A null argument falls back to the current selection. A call made while another apply is
        // running is dropped, not queued.
        card ??= SelectedCrosshair;
        if (card is null || CrosshairBusy)
        {
            return;
        }

        // Access is re-read here so that premium gained or lost since the page loaded takes effect
        // on this apply.
        RefreshCrosshairAccess();

        if (card.RequiresPremium && !CrosshairIsPro)
        {
            card.Locked = true;
            OpenCrosshairPremium(card.Name);
            return;
        }

        if (card.IsCustom && !CrosshairIsPro)
        {
            OpenCrosshairPremium("Custom Crosshair");
            return;
        }

        CrosshairBusy = true;
        try
        {
            // loadDefaults is false so that the user's tuned size, color and other style values
            // are kept rather than reset to the preset.
            SelectCrosshairInternal(card, loadDefaults: false);

            // When no monitor is selected, the device name from saved settings is resolved
            // instead.
            var monitor = SelectedCrosshairMonitor
                ?? Windows.OverlayMonitors.Resolve(_crosshairSettings.MonitorDeviceName);
            var style = BuildLiveStyle();

            string? failure;
            // There are three paths: a custom local image, a managed card with no preset that must
            // be fetched first, and a built-in preset drawn from the live style.
            if (card.IsCustom)
            {
                if (string.IsNullOrWhiteSpace(card.LocalPath) || !File.Exists(card.LocalPath))
                {
                    CrosshairStatus = "The custom image is missing.";
                    CrosshairEnabled = false;
                    _crosshair.StopOverlay();
                    PersistCrosshairSettings();
                    RefreshCrosshairStatusLabels();
                    return;
                }

                failure = _crosshair.StartOverlayImage(card.LocalPath, monitor, style);
            }
            else if (card.Preset is null)
            {
                // The right side of ?? runs only when the fetch returns null. A fetch message
                // therefore becomes the failure and the image is never started; a null result
                // starts the image from card.LocalPath.
                failure = await FetchManagedCrosshairAsync(card) ?? _crosshair.StartOverlayImage(card.LocalPath, monitor, style);
            }
            else
            {
                failure = _crosshair.StartOverlay(style, monitor);
            }

            // A null failure means the overlay started. Any string is shown to the user as the
            // status.
            if (failure is not null)
            {
                CrosshairEnabled = false;
                CrosshairStatus = failure;
                PersistCrosshairSettings();
                RefreshCrosshairStatusLabels();
                return;
            }

            CrosshairEnabled = true;
            PersistCrosshairSettings();
            CrosshairStatus =
                "Overlay is on. Clicks and keys pass through. Exclusive fullscreen games may hide it.";
            RefreshCrosshairStatusLabels();
        }
        catch
        {
            // Enabled is saved as false so that a later RestoreCrosshairOverlay does not try to
            // start an overlay that just failed.
            CrosshairEnabled = false;
            _crosshair.StopOverlay();
            CrosshairStatus = "The overlay could not be created.";
            PersistCrosshairSettings();
        }
        finally
        {
            // Cleared in finally so that every exit, including the early returns above, unblocks
            // later applies.
            CrosshairBusy = false;
            OnPropertyChanged(nameof(CrosshairCanAddCustom));
        }
    }

    [RelayCommand]
    public void SelectCrosshair(CrosshairCard? card)
    {
        if (card is null)
        {
            return;
        }

        RefreshCrosshairAccess();
        // Only RequiresPremium is checked here. Custom cards without access are stopped later by
        // ApplyCrosshairAsync when the overlay is on.
        if (card.RequiresPremium && !CrosshairIsPro)
        {
            card.Locked = true;
            OpenCrosshairPremium(card.Name);
            return;
        }

        // Picking a preset card resets the style controls to that preset's values. A custom card
        // keeps the current style.
        SelectCrosshairInternal(card, loadDefaults: !card.IsCustom);
        if (CrosshairEnabled)
        {
            // A running overlay switches to the new card at once. ApplyCrosshairAsync persists the
            // settings itself, so only the else branch saves here.
            _ = ApplyCrosshairAsync(card);
        }
        else
        {
            PersistCrosshairSettings();
            RefreshCrosshairStatusLabels();
        }
    }

    [RelayCommand]
    public void EnableCrosshairOverlay()
    {
        _ = ApplyCrosshairAsync(SelectedCrosshair);
    }

    [RelayCommand]
    public void DisableCrosshairOverlay()
    {
        CrosshairEnabled = false;
        _crosshair.StopOverlay();
        PersistCrosshairSettings();
        CrosshairStatus = "Overlay is off.";
        RefreshCrosshairStatusLabels();
    }

    [RelayCommand]
    public void ToggleCrosshairEnabled()
    {
        if (CrosshairEnabled)
        {
            DisableCrosshairOverlay();
        }
        else
        {
            EnableCrosshairOverlay();
        }
    }

    [RelayCommand]
    public void CloseCrosshairPremium()
    {
        CrosshairPremiumOpen = false;
    }

    [RelayCommand]
    public void UpgradeCrosshair()
    {
        CrosshairPremiumOpen = false;
        // The task returned by NavigateAsync is not awaited.
        NavigateAsync("Premium");
    }

    [RelayCommand]
    public void PickCrosshairColor(string? hex)
    {
        // Empty or unparseable input is ignored, leaving the current color unchanged.
        if (string.IsNullOrWhiteSpace(hex)
            || !CrosshairCatalog.TryParseColor(hex, out var r, out var g, out var b))
        {
            return;
        }

        // The flag is cleared while the hex and the three channels change together. This stops
        // SyncRgbToHex from recomputing and pushing a style for each channel; a single
        // PushLiveStyle runs at the end.
        _crosshairReady = false;
        CrosshairColorHex = CrosshairCatalog.ToHex(r, g, b);
        CrosshairRed = r;
        CrosshairGreen = g;
        CrosshairBlue = b;
        _crosshairReady = true;
        PushLiveStyle();
    }

    [RelayCommand]
    public void ChooseCustomCrosshair()
    {
        RefreshCrosshairAccess();
        if (!CrosshairIsPro)
        {
            OpenCrosshairPremium("Custom Crosshair");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Choose a crosshair image",
            Filter = "Images|*.png;*.webp|PNG|*.png|WEBP|*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // ValidateCustomImage returns null with a preview on success, or an error message. On
        // failure, any earlier draft is discarded.
        var validation = ValidateCustomImage(dialog.FileName, out var preview);
        if (validation is not null)
        {
            CustomCrosshairDraft = false;
            CustomCrosshairPreview = null;
            _pendingCustomSource = "";
            CrosshairStatus = validation;
            return;
        }

        // Only the source path is kept at this point. Nothing is copied into the store until
        // SaveCustomCrosshair runs.
        _pendingCustomSource = dialog.FileName;
        CustomCrosshairPreview = preview;
        CustomCrosshairName = "My Crosshair";
        CustomCrosshairDraft = true;
        CrosshairStatus = "Preview the image, then Save. It is not applied until you Apply.";
    }

    [RelayCommand]
    public void SaveCustomCrosshair()
    {
        RefreshCrosshairAccess();
        if (!CrosshairIsPro)
        {
            OpenCrosshairPremium("Custom Crosshair");
            return;
        }

        // Saving needs both a pending source and its preview, which ChooseCustomCrosshair sets
        // together.
        if (string.IsNullOrWhiteSpace(_pendingCustomSource) || CustomCrosshairPreview is null)
        {
            CrosshairStatus = "Choose an image first.";
            return;
        }

        try
        {
            Directory.CreateDirectory(CrosshairLocalStore.CustomDir);
            var id = Guid.NewGuid();
            // The stored file is named by a new Guid in N format (32 hex digits, no hyphens), so
            // saved images do not collide with each other.
            var destination = Path.Combine(CrosshairLocalStore.CustomDir, id.ToString("N") + ".png");
            CopyAsPng(_pendingCustomSource, destination);

            var name = string.IsNullOrWhiteSpace(CustomCrosshairName)
                ? "My Crosshair"
                : CustomCrosshairName.Trim();
            // The name is trimmed, then cut to 80 characters. For example, a 100-character name
            // keeps its first 80 characters; an empty name becomes My Crosshair.
            if (name.Length > 80)
            {
                name = name[..80];
            }

            _customCrosshairs.Add(new CustomCrosshairRecord
            {
                Id = id,
                Name = name,
                FileName = id.ToString("N") + ".png"
            });
            // The record list is written before the draft is cleared. RefreshCustomCrosshairCards
            // then reloads _customCrosshairs from the store.
            CrosshairLocalStore.SaveCustom(_customCrosshairs);

            CustomCrosshairDraft = false;
            CustomCrosshairPreview = null;
            _pendingCustomSource = "";
            RefreshCustomCrosshairCards();
            CrosshairStatus = "Custom crosshair saved locally.";
        }
        catch
        {
            // Any failure leaves the draft and pending source in place, so the user can try Save
            // again.
            CrosshairStatus = "The image could not be saved.";
        }
    }

    [RelayCommand]
    public void CancelCustomCrosshair()
    {
        CustomCrosshairDraft = false;
        CustomCrosshairPreview = null;
        _pendingCustomSource = "";
    }

    [RelayCommand]
    public void DeleteCustomCrosshair(CrosshairCard? card)
    {
        if (card is null || !card.IsCustom)
        {
            return;
        }

        RefreshCrosshairAccess();
        if (!CrosshairIsPro)
        {
            OpenCrosshairPremium("Custom Crosshair");
            return;
        }

        // Matched by Id; a card whose record is already gone is ignored.
        var record = _customCrosshairs.FirstOrDefault(c => c.Id == card.Id);
        if (record is null)
        {
            return;
        }

        // A file that cannot be deleted is not treated as an error. The record is removed below
        // regardless.
        try
        {
            var path = CrosshairLocalStore.CustomFile(record);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Removing the library entry still deletes the crosshair from this device's list.
        }

        _customCrosshairs.RemoveAll(c => c.Id == card.Id);
        CrosshairLocalStore.SaveCustom(_customCrosshairs);

        // If the deleted card was selected, selection moves to the first library card, which is
        // re-applied when the overlay is on.
        if (SelectedCrosshair?.Key == card.Key)
        {
            SelectedCrosshair = CrosshairLibrary.FirstOrDefault();
            if (CrosshairEnabled)
            {
                _ = ApplyCrosshairAsync(SelectedCrosshair);
            }
        }

        RefreshCustomCrosshairCards();
        CrosshairStatus = "Custom crosshair removed.";
    }

    [RelayCommand]
    public async Task LoadAdminCrosshairsAsync()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread because it sets bound
        // properties. A result with no value gives an empty list.
        var result = await _billing.AdminCrosshairsAsync(CancellationToken.None).ConfigureAwait(true);
        AdminCrosshairs = result.Value?.Items ?? new List<AdminCrosshairItem>();
        SelectedAdminCrosshair = AdminCrosshairs.FirstOrDefault();
        if (SelectedAdminCrosshair is not null)
        {
            BindAdminCrosshair(SelectedAdminCrosshair);
        }
        // On failure, the server message is shown, or a fixed text if that message is blank.
        AdminCrosshairStatus = result.Succeeded
            ? $"{AdminCrosshairs.Count} API library items"
            : string.IsNullOrWhiteSpace(result.Message)
                ? "Unable to load the API crosshair library."
                : result.Message;
    }

    [RelayCommand]
    public async Task SaveAdminCrosshairAsync()
    {
        if (SelectedAdminCrosshair is null)
        {
            return;
        }
        // isPremium is always sent as the opposite of isFree. The item keeps its existing
        // sortOrder.
        var result = await _billing.SaveAdminCrosshairAsync(SelectedAdminCrosshair.Id,
            new { name = AdminCrosshairName, category = AdminCrosshairCategory,
                isFree = AdminCrosshairFree, isPremium = !AdminCrosshairFree, enabled = AdminCrosshairEnabled,
                sortOrder = SelectedAdminCrosshair.SortOrder }, CancellationToken.None).ConfigureAwait(true);
        AdminCrosshairStatus = result.Succeeded ? "Saved." : result.Message;
        if (result.Succeeded)
        {
            await LoadAdminCrosshairsAsync();
        }
    }

    [RelayCommand]
    public async Task AddAdminCrosshairAsync()
    {
        // A new item starts premium and enabled, with default name and category when the fields
        // are blank. Its sortOrder equals the current count, so with 5 items it gets 5.
        var result = await _billing.CreateAdminCrosshairAsync(new
        {
            name = string.IsNullOrWhiteSpace(AdminCrosshairName) ? "New Crosshair" : AdminCrosshairName,
            category = string.IsNullOrWhiteSpace(AdminCrosshairCategory) ? "Classic" : AdminCrosshairCategory,
            isFree = false, isPremium = true, enabled = true,
            sortOrder = AdminCrosshairs.Count
        }, CancellationToken.None).ConfigureAwait(true);
        AdminCrosshairStatus = result.Succeeded ? "Added." : result.Message;
        if (result.Succeeded)
        {
            await LoadAdminCrosshairsAsync();
        }
    }

    [RelayCommand]
    public async Task DeleteAdminCrosshairAsync()
    {
        if (SelectedAdminCrosshair is null)
        {
            return;
        }
        var result = await _billing.DeleteAdminCrosshairAsync(SelectedAdminCrosshair.Id, CancellationToken.None).ConfigureAwait(true);
        AdminCrosshairStatus = result.Succeeded ? "Deleted." : result.Message;
        if (result.Succeeded)
        {
            await LoadAdminCrosshairsAsync();
        }
    }

    [RelayCommand]
    public async Task UploadAdminCrosshairImageAsync()
    {
        if (SelectedAdminCrosshair is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Upload PNG",
            Filter = "PNG|*.png",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var data = await File.ReadAllBytesAsync(dialog.FileName).ConfigureAwait(true);
            // Empty files and files over 5 MiB (5 * 1024 * 1024 = 5,242,880 bytes) are both
            // rejected, with the same message.
            if (data.Length == 0 || data.Length > 5 * 1024 * 1024)
            {
                AdminCrosshairStatus = "Image is too large.";
                return;
            }
            // The bytes go through the generic _api client under a form field named file, with a
            // fixed file name and the image/png content type.
            var result = await _api.SendFileAsync<AdminCrosshairItem>(
                "api/admin/crosshairs/" + SelectedAdminCrosshair.Id + "/image",
                "file", data, "crosshair.png", "image/png", CancellationToken.None).ConfigureAwait(true);
            AdminCrosshairStatus = result.Succeeded ? "Image updated." : result.Message;
            if (result.Succeeded)
            {
                await LoadAdminCrosshairsAsync();
            }
        }
        catch
        {
            AdminCrosshairStatus = "The image could not be uploaded.";
        }
    }

    [RelayCommand]
    public async Task MoveAdminCrosshairAsync(string? direction)
    {
        if (SelectedAdminCrosshair is null || AdminCrosshairs.Count == 0)
        {
            return;
        }
        var ordered = AdminCrosshairs.ToList();
        var index = ordered.FindIndex(c => c.Id == SelectedAdminCrosshair.Id);
        if (index < 0)
        {
            return;
        }
        // Any direction other than "up" (in any case), including null, moves the item down.
        var offset = string.Equals(direction, "up", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        var target = index + offset;
        // The item swaps with its neighbour; for example, index 2 moving up gets target 1. Moving
        // the top item up or the bottom item down does nothing.
        if (target < 0 || target >= ordered.Count)
        {
            return;
        }
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        // The whole id order is sent, not just the two swapped items, and the list is reloaded
        // after a successful save.
        var result = await _billing.ReorderAdminCrosshairsAsync(ordered.Select(c => c.Id).ToArray(), CancellationToken.None).ConfigureAwait(true);
        AdminCrosshairStatus = result.Succeeded ? "Order saved." : result.Message;
        if (result.Succeeded)
        {
            await LoadAdminCrosshairsAsync();
        }
    }

    /// <summary>
    /// Rebuilds the hex from the three channel values and pushes the style. It does nothing while
    /// _crosshairReady is false.
    /// </summary>
    private void SyncRgbToHex()
    {
        if (!_crosshairReady)
        {
            return;
        }

        // Each channel is clamped before the byte cast. A value of 300 becomes 255 instead of
        // wrapping to 44.
        var hex = CrosshairCatalog.ToHex(
            (byte)Math.Clamp(CrosshairRed, 0, 255),
            (byte)Math.Clamp(CrosshairGreen, 0, 255),
            (byte)Math.Clamp(CrosshairBlue, 0, 255));
        // If the hex already matches, ignoring case, only the style is pushed, with no property
        // change.
        if (string.Equals(hex, CrosshairColorHex, StringComparison.OrdinalIgnoreCase))
        {
            PushLiveStyle();
            return;
        }

        // The flag is cleared while the hex is written, so any handler gated on _crosshairReady
        // skips this change.
        _crosshairReady = false;
        CrosshairColorHex = hex;
        _crosshairReady = true;
        PushLiveStyle();
    }

    private void BindAdminCrosshair(AdminCrosshairItem item)
    {
        AdminCrosshairName = item.Name;
        AdminCrosshairCategory = item.Category;
        AdminCrosshairFree = item.IsFree;
        AdminCrosshairEnabled = item.Enabled;
    }

    /// <summary>
    /// Records which item triggered the prompt and opens the premium panel with a status explaining
    /// why.
    /// </summary>
    private void OpenCrosshairPremium(string name)
    {
        CrosshairPremiumName = name;
        CrosshairPremiumOpen = true;
        CrosshairStatus = "Premium is required for this crosshair.";
    }

    private void OnCrosshairDisplayChanged()
    {
        // The display-change callback may arrive off the UI thread. It runs inline when there is
        // no application or the caller already has dispatcher access; otherwise it is queued with
        // BeginInvoke.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            HandleDisplayChange();
            return;
        }

        if (dispatcher.CheckAccess())
        {
            HandleDisplayChange();
            return;
        }
        dispatcher.BeginInvoke((Action)HandleDisplayChange);
    }

    private void HandleDisplayChange()
    {
        RefreshCrosshairMonitors();
        // The overlay is moved only when it is enabled, a live style exists and a monitor is still
        // selected after the refresh.
        if (CrosshairEnabled && CrosshairLive is not null && SelectedCrosshairMonitor is not null)
        {
            _crosshair.MoveOverlayToMonitor(SelectedCrosshairMonitor);
        }
        RefreshCrosshairStatusLabels();
    }

    private void RegisterCrosshairHotkey()
    {
        // Registration problems are not thrown; they are read back from LastHotkeyError and shown
        // as the status.
        _crosshair.SetHotkey(CrosshairHotkey, CrosshairHotkeyEnabled, ToggleCrosshairFromHotkey);
        if (!string.IsNullOrWhiteSpace(_crosshair.LastHotkeyError))
        {
            CrosshairStatus = _crosshair.LastHotkeyError;
        }
    }

    private void ToggleCrosshairFromHotkey()
    {
        // The hotkey callback is queued on the UI dispatcher because toggling changes bound
        // properties. Without a current application, nothing is queued.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)ToggleCrosshairEnabled);
    }

    private void RefreshCrosshairAccess()
    {
        // Computed properties that depend on access do not update by themselves, so their change
        // notices are raised by hand.
        var tokens = _tokens.Load();
        CrosshairIsPro = _entitlements.CanUsePremiumCrosshair(tokens);
        OnPropertyChanged(nameof(CrosshairCanAddCustom));
        OnPropertyChanged(nameof(CrosshairAccessLabel));
    }

    private void RefreshCrosshairMonitors()
    {
        var monitors = Windows.OverlayMonitors.List();
        // The previous device name is read before CrosshairMonitors is replaced. The selection
        // then falls back to the saved name, then the primary monitor, then the first monitor, and
        // is null when none are listed. Names are compared without case.
        var selectedName = SelectedCrosshairMonitor?.DeviceName
            ?? _crosshairSettings.MonitorDeviceName;
        CrosshairMonitors = monitors;
        SelectedCrosshairMonitor = monitors.FirstOrDefault(m =>
                string.Equals(m.DeviceName, selectedName, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(m => m.Primary)
            ?? monitors.FirstOrDefault();
    }

    private void BuildCrosshairLibrary()
    {
        var presets = CrosshairCatalog.All;
        // Each card gets its own Preset from p.Clone() and takes its premium flag from the
        // catalog's IsPremium.
        CrosshairLibrary = presets
            .Select(p => new CrosshairCard
            {
                Key = p.Id,
                Name = p.Name,
                Category = p.Category,
                Description = p.Description,
                IsFree = p.IsFree,
                RequiresPremium = p.IsPremium,
                Preset = p.Clone()
            })
            .ToList();
        CrosshairLibraryStatus = "2 Free · 28 Premium";
    }

    private void RefreshCustomCrosshairCards()
    {
        // The records are reloaded from the store each time, so this list follows what was last
        // saved.
        _customCrosshairs = CrosshairLocalStore.LoadCustom().ToList();
        var cards = new List<CrosshairCard>();
        foreach (var item in _customCrosshairs)
        {
            var path = CrosshairLocalStore.CustomFile(item);
            var card = new CrosshairCard
            {
                Key = "custom:" + item.Id.ToString("N"),
                Id = item.Id,
                Name = item.Name,
                Category = "Custom",
                RequiresPremium = true,
                IsCustom = true,
                LocalPath = File.Exists(path) ? path : "",
                Locked = !CrosshairIsPro
            };
            if (File.Exists(path))
            {
                try
                {
                    // Decodes a 96-pixel thumbnail. If decoding fails, the card has no preview but
                    // is still listed.
                    card.Preview = DecodeFileThumbnail(path, 96);
                }
                catch
                {
                    // Leave a placeholder card if the local image cannot be decoded.
                }
            }
            cards.Add(card);
        }
        CustomCrosshairCards = cards;
    }

    private void RestoreCrosshairSelection()
    {
        var all = CrosshairLibrary.Concat(CustomCrosshairCards).ToList();
        var card = all.FirstOrDefault(c => c.Key == _crosshairSettings.SelectedId);
        // The saved id is matched against Key. A missing card, or a premium or custom card without
        // access, falls back to the first free card, then to any card; nothing is selected if both
        // lists are empty.
        if (card is null || ((card.RequiresPremium || card.IsCustom) && !CrosshairIsPro))
        {
            card = all.FirstOrDefault(c => c.IsFree) ?? all.FirstOrDefault();
        }
        if (card is not null)
        {
            SelectCrosshairInternal(card, loadDefaults: false);
        }
    }

    private void SelectCrosshairInternal(CrosshairCard card, bool loadDefaults)
    {
        SelectedCrosshair = card;
        // Sets Selected on every card whose Key matches and clears it on all others, across both
        // lists.
        foreach (var item in CrosshairLibrary.Concat(CustomCrosshairCards))
        {
            item.Selected = item.Key == card.Key;
        }

        if (loadDefaults && card.Preset is not null)
        {
            // The flag stays off while the preset fills the controls, so the style is pushed once
            // below instead of once per property.
            _crosshairReady = false;
            CrosshairSize = card.Preset.Size;
            CrosshairThickness = card.Preset.Thickness;
            CrosshairGap = card.Preset.Gap;
            // Length is kept at 1 or more, so a preset length of 0 becomes 1.
            CrosshairLength = Math.Max(1, card.Preset.Length);
            CrosshairOutline = card.Preset.Outline;
            CrosshairOutlineThickness = card.Preset.OutlineThickness;
            CrosshairCenterDot = card.Preset.CenterDot;
            CrosshairDotSize = card.Preset.DotSize;
            CrosshairRotation = card.Preset.Rotation;
            // The preset color is applied only if it parses; otherwise the current color stays.
            if (CrosshairCatalog.TryParseColor(card.Preset.Color, out var r, out var g, out var b))
            {
                CrosshairColorHex = CrosshairCatalog.ToHex(r, g, b);
                CrosshairRed = r;
                CrosshairGreen = g;
                CrosshairBlue = b;
            }
            _crosshairReady = true;
        }

        PushLiveStyle();
        RefreshCrosshairStatusLabels();
    }

    private void RefreshCrosshairLocks()
    {
        RefreshCrosshairAccess();
        foreach (var card in CrosshairLibrary)
        {
            // Built-in cards lock only when they need premium and access is missing. Custom cards
            // all lock without access.
            card.Locked = card.RequiresPremium && !CrosshairIsPro;
        }
        foreach (var card in CustomCrosshairCards)
        {
            card.Locked = !CrosshairIsPro;
        }
    }
}
