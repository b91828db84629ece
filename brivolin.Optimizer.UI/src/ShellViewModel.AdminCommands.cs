/*
 * Most admin commands here call the billing client, put either a success text or the server's
 * message into Status, and then reload what they touched. LoadAdminSectionDataAsync is the shared
 * reload: it does nothing while AdminUnlocked is false, starts or stops the log poll, and sends
 * each AdminSection name to the calls that fill that section's lists. Loaded keeps the previous
 * list when a fetch brings back no value, so a failed reload leaves the old rows on screen.
 * Settings edits are measured against _settingOriginals, which LoadAdminSettingsAsync refills and
 * UpdateSetting keeps in step, and RebuildSettingsCatalog derives the filtered view and the
 * unsaved count from both.
 */
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    [RelayCommand]
    private async Task SaveOfferAsync()
    {
        // A default DateTimeOffset counts as unset, so an offer saved without a start begins at
        // the current UTC time.
        if (SelectedOffer.StartAt == default) SelectedOffer.StartAt = DateTimeOffset.UtcNow;
        if (SelectedOffer.PlanId is null)
        {
            // Plans are fetched only when the list is empty, so the fallback below has something
            // to pick from.
            if (AdminPlans.Count == 0) await LoadPaymentsAsync();
            // Fallback order is the "pro-monthly" plan, then the selected public plan, then the
            // first admin plan. It stays null when none exist.
            SelectedOffer.PlanId =
                AdminPlans.FirstOrDefault(p => p.InternalId == "pro-monthly")?.Id
                ?? SelectedPublicPlan?.Id
                ?? AdminPlans.FirstOrDefault()?.Id;
        }
        // A blank or whitespace status is saved as "Active".
        if (string.IsNullOrWhiteSpace(SelectedOffer.Status)) SelectedOffer.Status = "Active";
        // An empty Guid marks an offer that was never stored, so it is sent as a create; any other
        // id updates that offer.
        bool isCreate = SelectedOffer.Id == Guid.Empty;
        ApiResult<OfferDto> result = await _billing.SaveOfferAsync(SelectedOffer, isCreate);
        Status = result.Succeeded
            ? "Offer saved. Application surfaces read this offer from the backend."
            : result.Message;
        // Reloads run whether the save succeeded or failed.
        await LoadAdminSectionDataAsync();
        // The current offer is reloaded only after the section lists, so it reflects the same
        // server state.
        await LoadCurrentOfferAsync();
    }

    [RelayCommand]
    private Task DuplicateOfferAsync() => RunOfferActionAsync(_billing.DuplicateOfferAsync, "Offer duplicated.");

    [RelayCommand]
    private Task DisableOfferAsync() => RunOfferActionAsync(_billing.DisableOfferAsync, "Offer disabled.");

    /// <summary>Runs an action on the selected offer, then reloads the offers as SaveOfferAsync does.</summary>
    async Task RunOfferActionAsync(Func<Guid, CancellationToken, Task<ApiResult<OfferDto>>> action, string done)
    {
        // With no selected offer the command returns without a request or a status change.
        if (SelectedOffer is not { } offer) return;
        var result = await action(offer.Id, CancellationToken.None);
        Status = result.Succeeded ? done : result.Message;
        await LoadAdminSectionDataAsync();
        await LoadCurrentOfferAsync();
    }

    /// <summary>
    /// Loads the data of the open admin section from the server. The logs poll runs only while the
    /// Logs section is open.
    /// </summary>
    async Task LoadAdminSectionDataAsync()
    {
        // Returning here also skips the timer step, so a locked console leaves the log poll in
        // whatever state it already had.
        if (!AdminUnlocked) return;
        var ct = CancellationToken.None;
        // Every section load passes here, so switching away from Logs is what stops the poll.
        if (AdminSection == "Logs") _logTimer.Start();
        else _logTimer.Stop();
        // A section name that matches no case loads nothing, though the timer step above has
        // already run.
        switch (AdminSection)
        {
            case SafetyCopy.AdminSectionOverview:
                await LoadAdminDashboardAsync();
                break;
            case "Users":
                await RefreshAdminUsersAsync();
                break;
            case "Subscriptions":
                // "All" is sent as a null filter, meaning no filter; any other value is passed
                // through as typed.
                AdminSubs = Loaded(await _billing.AdminSubscriptionsAsync(ct, AdminSubFilter == "All" ? null : AdminSubFilter), AdminSubs);
                break;
            case "Plans":
                await LoadPaymentsAsync();
                break;
            case "Payments":
                // Plans load before the payment list, and a failed payment fetch keeps the earlier
                // rows.
                await LoadPaymentsAsync();
                AdminPayments = Loaded(await _billing.AdminPaymentsAsync(ct), AdminPayments);
                break;
            case "Logs":
                await PollAdminLogsAsync();
                break;
            case "Offers":
                await RefreshOffersAsync();
                break;
            case "Announcements":
            case "Notifications":
                await RefreshContentAsync();
                break;
            // Features and Content load the same flags and content lists. Only Content then also
            // refreshes announcements and notices.
            case "Features":
            case "Content":
                AdminFlags = Loaded(await _billing.AdminFlagsAsync(ct), AdminFlags);
                ShowAdminFlags();
                AdminContent = Loaded(await _billing.AdminContentAsync(ct), AdminContent);
                DisplayAdminContent = AdminContent;
                if (AdminSection == "Content") await RefreshContentAsync();
                break;
            case "Tweaks":
            case "FreePool":
                // These three requests run one after another. Each failure overwrites Status, so
                // the last failing call's message is the one shown.
                AdminCatalog = Loaded(await _billing.AdminCatalogAsync(ct), AdminCatalog);
                AdminCategories = Loaded(await _billing.AdminCategoriesAsync(ct), AdminCategories);
                AdminFreePool = Loaded(await _billing.AdminFreePoolAsync(ct), AdminFreePool);
                break;
            case "Email":
                EmailTemplates = Loaded(await _billing.EmailTemplatesAsync(ct), EmailTemplates);
                await LoadMailAsync();
                break;
            case "Settings":
                await LoadAdminSettingsAsync();
                break;
        }
    }

    /// <summary>The loaded list, or the current one with the server's message shown on failure.</summary>
    IReadOnlyList<T> Loaded<T>(ApiResult<List<T>> result, IReadOnlyList<T> current)
    {
        // Success does not clear Status, so an earlier message stays until something else replaces
        // it.
        if (!result.Succeeded) Status = result.Message;
        // A non-null value is taken even when the result reports failure; current is kept only
        // when no value came back.
        return result.Value ?? current;
    }

    async Task RefreshContentAsync()
    {
        // A failed announcements fetch does not stop the notices fetch, whose own failure message
        // would replace the first one.
        AdminAnnouncements = Loaded(await _billing.AdminAnnouncementsAsync(CancellationToken.None), AdminAnnouncements);
        AdminNotices = Loaded(await _billing.AdminNoticesAsync(CancellationToken.None), AdminNotices);
    }

    async Task RefreshOffersAsync() =>
        AdminOffers = Loaded(await _billing.AdminOffersAsync(CancellationToken.None), AdminOffers);

    async Task RefreshAdminUsersAsync()
    {
        // The query, filter, sort and page number are all sent, so the server returns that page of
        // matches.
        var page = await _billing.AdminUsersAsync(CancellationToken.None, AdminUserQuery, AdminUserFilter, AdminUserSort, AdminUserPage);
        // On failure the previous users and total stay, and the view is not rebuilt.
        if (!page.Succeeded || page.Value is null)
        {
            Status = page.Message;
            return;
        }
        AdminUsers = page.Value.Items;
        AdminUserTotal = page.Value.Total;
        ShowAdminUsers();
    }

    /// <summary>
    /// Narrows the loaded page at once while typing; the debounce then runs the server search.
    /// </summary>
    void ApplyAdminUserFilter()
    {
        ShowAdminUsers();
        // Stopping and restarting the debounce on each keystroke delays the server search until
        // typing pauses.
        _adminSearchDebounce.Stop();
        _adminSearchDebounce.Start();
    }

    /// <summary>
    /// Filters only the rows already loaded, by e-mail or display name, ignoring case. The label
    /// rounds the total up to whole pages: a total of 120 gives (120 + 49) / 50 = 3, and a total of
    /// 0 still reads "Page 1 of 1".
    /// </summary>
    void ShowAdminUsers()
    {
        // An empty query after trimming matches every loaded row.
        var q = AdminUserQuery.Trim();
        AdminUserView = AdminUsers.Where(u => q.Length == 0
            || u.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
            || u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // The server pages by 50 rows.
        AdminUserPageLabel = $"Page {AdminUserPage} of {Math.Max(1, (AdminUserTotal + 49) / 50)}";
    }

    async Task LoadAdminUserDetailAsync(Guid id)
    {
        var detail = await _billing.AdminUserAsync(id, CancellationToken.None);
        // On failure the drawer stays as it was and the previous detail is kept.
        if (!detail.Succeeded || detail.Value is null)
        {
            Status = detail.Message;
            return;
        }
        AdminUserDetail = detail.Value;
        AdminRoleInput = detail.Value.Role;
        // Notes come from their own request. If it returns no value, the notes embedded in the
        // detail are used instead.
        AdminUserNotes = Loaded(await _billing.UserNotesAsync(id, CancellationToken.None), detail.Value.Notes);
        AdminDrawerTitle = detail.Value.Email;
        // The drawer opens only after the detail, the role input and the notes are set, so it
        // never shows a half-filled user.
        SetAdminDrawer("user");
    }

    void OpenLogDetail(AdminLogRow row)
    {
        // The row itself becomes the drawer's content; no server request is made for a log entry.
        SelectedAdminLog = row;
        AdminDrawerTitle = row.Action;
        SetAdminDrawer("log");
    }

    void ShowAdminFlags() => DisplayAdminFlags = AdminFlags;

    /// <summary>"None" closes the drawer; any other mode opens it.</summary>
    void SetAdminDrawer(string mode)
    {
        AdminDrawerMode = mode;
        AdminDrawerOpen = mode != "None";
    }

    /// <summary>Adds one line to the session's audit text; the server logs admin actions itself.</summary>
    void Audit(string action, string target, string level) =>
        AdminAuditText = $"{DateTime.Now:HH:mm:ss}  {level}  {action}  {target}{Environment.NewLine}{AdminAuditText}";

    async Task SearchCommandsAsync()
    {
        // A blank query clears the hits without calling the server.
        if (string.IsNullOrWhiteSpace(CommandQuery))
        {
            CommandHits = [];
            return;
        }
        CommandHits = Loaded(await _billing.AdminSearchAsync(CommandQuery, CancellationToken.None), CommandHits);
    }

    /// <summary>
    /// Loads every settings group and the e-mail templates, and takes the loaded values as the
    /// saved state.
    /// </summary>
    async Task LoadAdminSettingsAsync()
    {
        var settings = await _billing.AdminSettingsAsync(null, CancellationToken.None);
        if (settings.Succeeded && settings.Value is not null)
        {
            // The originals are cleared before refilling, so keys the server no longer returns
            // cannot count as dirty. Refilling them from the fresh values leaves nothing unsaved
            // after a load.
            _settingOriginals.Clear();
            foreach (var s in settings.Value) _settingOriginals[s.Key] = s.Value;
            AdminSettings = settings.Value;
            AdminSettingsDirty = false;
        }
        else Status = settings.Message;
        EmailTemplates = Loaded(await _billing.EmailTemplatesAsync(CancellationToken.None), EmailTemplates);
        RebuildSettingsCatalog();
    }

    void SelectSettingGroup(string group)
    {
        // Two display labels map to the internal group names "ALL" and "MAINTENANCE"; any other
        // label is used unchanged as the group name.
        AdminSettingsGroup = group switch { "الكل" => "ALL", "الصيانة" => "MAINTENANCE", _ => group };
        RebuildSettingsCatalog();
    }

    /// <summary>
    /// A key with no recorded original never counts as dirty, and values are compared as exact
    /// ordinal strings.
    /// </summary>
    bool IsSettingDirty(AdminSettingDto setting) =>
        _settingOriginals.TryGetValue(setting.Key, out var saved) && saved != setting.Value;

    /// <summary>Takes a saved value as the row's value and as its saved state.</summary>
    IReadOnlyList<AdminSettingDto> UpdateSetting(IReadOnlyList<AdminSettingDto> settings, string key, string value)
    {
        // Recording the value as the original means the row stops counting as unsaved at the next
        // rebuild.
        _settingOriginals[key] = value;
        // The matching DTOs are changed in place, and every row with that key receives the value.
        foreach (var s in settings.Where(s => s.Key == key)) s.Value = value;
        // The result is a new list holding the same objects, so a caller assigning it gets a
        // different reference from the one it passed in.
        return settings.ToList();
    }

    void RebuildSettingsCatalog()
    {
        // Group matching ignores case, and "ALL" shows every setting.
        DisplayAdminSettings = AdminSettingsGroup == "ALL"
            ? AdminSettings
            : AdminSettings.Where(s => string.Equals(s.Group, AdminSettingsGroup, StringComparison.OrdinalIgnoreCase)).ToList();
        // The count covers all settings, not just the shown group. For example, two edits in
        // another group still read "2 UNSAVED".
        var pending = AdminSettings.Count(IsSettingDirty);
        AdminSaveState = pending == 0 ? "SAVED" : $"{pending} UNSAVED";
    }

    async Task PreviewEmailTemplateAsync()
    {
        // Falls back to the first template when none is selected. With no template, or a null key,
        // no request is sent.
        if ((SelectedEmailTemplate ?? EmailTemplates.FirstOrDefault())?.Key is not { } key) return;
        var preview = await _billing.PreviewEmailAsync(key, CancellationToken.None);
        // A failure message goes into the preview area rather than Status, and a successful
        // preview without HTML shows as empty.
        EmailPreview = preview.Succeeded ? preview.Value?.Html ?? string.Empty : preview.Message;
    }

    async Task LoadSnapshotsForSelectedKeyAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedSnapshotKey)) return;
        // Snapshots are requested with the kind "setting" for the chosen key.
        AdminSnapshots = Loaded(await _billing.SnapshotsAsync("setting", SelectedSnapshotKey, CancellationToken.None), AdminSnapshots);
    }

    /// <summary>
    /// Creates an announcement when id is null, otherwise updates it. Only the published status
    /// ("منشور") makes it active; dates are the editor's yyyy-MM-dd text, null for no limit.
    /// </summary>
    Task<ApiResult<Announcement>> SaveAnnouncementItemAsync(Guid? id, string title, string body, string status, string audience, string? start, string? end)
    {
        // DateTimeOffset.Parse uses the current culture, and text it cannot read throws before any
        // request is sent.
        var item = new Announcement
        {
            Id = id ?? Guid.Empty,
            Title = title,
            Body = body,
            Audience = audience,
            Active = status == "منشور",
            StartsAt = start is null ? null : DateTimeOffset.Parse(start),
            EndsAt = end is null ? null : DateTimeOffset.Parse(end)
        };
        // The billing task is returned without awaiting it, so the caller sees its result or
        // exception.
        return id is null
            ? _billing.CreateAnnouncementAsync(item, CancellationToken.None)
            : _billing.SaveAnnouncementAsync(item, CancellationToken.None);
    }

    static IReadOnlyList<Announcement> UpsertContentItem(IReadOnlyList<Announcement> list, Announcement item) =>
        UpsertCatalogItem(list, item);

    /// <summary>Replaces the item with the same key, or appends it.</summary>
    static IReadOnlyList<T> UpsertCatalogItem<T>(IReadOnlyList<T> list, T item)
    {
        // Tweaks are keyed by OptimizerId, categories by Key and announcements by their Id text;
        // any other type gets an empty key.
        static string Key(T x) => x switch
        {
            AdminCatalogTweak t => t.OptimizerId,
            AdminCategoryDto c => c.Key,
            Announcement a => a.Id.ToString(),
            _ => string.Empty
        };
        var key = Key(item);
        // Each existing item with the same key is replaced in place, keeping its position;
        // otherwise the item goes at the end.
        return list.Any(x => Key(x) == key)
            ? list.Select(x => Key(x) == key ? item : x).ToList()
            : list.Append(item).ToList();
    }

    // ---- Admin user and subscription actions (the server checks the admin role on each) ----

    [RelayCommand]
    private Task SetAdminUserStatusAsync(string status) =>
        RunAdminUserActionAsync((id, ct) => _billing.AdminUserStatusAsync(id, status, ct), "User status changed.");

    [RelayCommand]
    private Task ChangeAdminUserRoleAsync() =>
        RunAdminUserActionAsync((id, ct) => _billing.AdminChangeRoleAsync(id, AdminRoleInput, ct), "Role changed.");

    [RelayCommand]
    private Task GrantAdminPremiumAsync() =>
        RunAdminUserActionAsync((id, ct) => _billing.AdminPremiumAsync(id, true, AdminGrantDays, ct), "Premium granted.");

    /// <summary>
    /// Removing premium passes 0 days, since the day count only matters when granting.
    /// </summary>
    [RelayCommand]
    private Task RevokeAdminPremiumAsync() =>
        RunAdminUserActionAsync((id, ct) => _billing.AdminPremiumAsync(id, false, 0, ct), "Premium removed.");

    [RelayCommand]
    private Task VerifyAdminUserAsync() =>
        RunAdminUserActionAsync(_billing.AdminForceVerifyAsync, "E-mail marked as verified.");

    [RelayCommand]
    private Task ResetAdminUserPasswordAsync() =>
        RunAdminUserActionAsync((id, ct) => _billing.AdminResetPasswordAsync(id, true, ct), "Password reset sent.");

    [RelayCommand]
    private Task RevokeAdminUserSessionsAsync() =>
        RunAdminUserActionAsync(_billing.AdminRevokeSessionsAsync, "Sessions revoked.");

    [RelayCommand]
    private Task ResendAdminUserVerifyAsync() =>
        RunAdminUserActionAsync(_billing.AdminResendVerifyAsync, "Verification e-mail sent.");

    [RelayCommand]
    private async Task AddAdminNoteAsync()
    {
        // Needs a user open in the drawer and a non-blank note; otherwise nothing is sent.
        if (AdminUserDetail is not { } user || string.IsNullOrWhiteSpace(NewAdminNote)) return;
        var note = await _billing.AddUserNoteAsync(user.Id, NewAdminNote.Trim(), CancellationToken.None);
        if (!note.Succeeded || note.Value is null)
        {
            Status = note.Message;
            return;
        }
        // The returned note is appended locally instead of reloading all notes.
        AdminUserNotes = AdminUserNotes.Append(note.Value).ToList();
        // The box is cleared only on success, so failed text stays for another try.
        NewAdminNote = string.Empty;
    }

    [RelayCommand]
    private Task CancelAdminSubscriptionAsync() =>
        RunAdminSubActionAsync(_billing.CancelSubscriptionAdminAsync, "Subscription cancelled.");

    [RelayCommand]
    private Task ExtendAdminSubscriptionAsync() =>
        RunAdminSubActionAsync((id, ct) => _billing.ExtendSubscriptionAsync(id, AdminGrantDays, ct), "Subscription extended.");

    /// <summary>
    /// The target plan comes from the command parameter, not from a bound field.
    /// </summary>
    [RelayCommand]
    private Task ChangeAdminSubscriptionPlanAsync(string plan) =>
        RunAdminSubActionAsync((id, ct) => _billing.ChangeSubscriptionPlanAsync(id, plan, ct), "Subscription plan changed.");

    /// <summary>
    /// A blank reason is sent as null.
    /// </summary>
    [RelayCommand]
    private Task RevokeAdminSubscriptionAsync() =>
        RunAdminSubActionAsync((id, ct) => _billing.RevokeSubscriptionAdminAsync(id, ct, string.IsNullOrWhiteSpace(AdminGrantReason) ? null : AdminGrantReason), "Subscription revoked.");

    /// <summary>Runs an action on the user in the drawer (or the selected row), then reloads that user.</summary>
    async Task RunAdminUserActionAsync(Func<Guid, CancellationToken, Task<ApiResult<object>>> action, string done)
    {
        // The user in the drawer takes precedence over the selected row; with neither, the command
        // does nothing.
        if ((AdminUserDetail?.Id ?? SelectedAdminUser?.Id) is not { } id) return;
        var result = await action(id, CancellationToken.None);
        Status = result.Succeeded ? done : result.Message;
        // Unlike the offer actions, a failed user action skips both reloads.
        if (!result.Succeeded) return;
        await LoadAdminUserDetailAsync(id);
        // The user list is refreshed only while the Users section is open.
        if (AdminSection == "Users") await RefreshAdminUsersAsync();
    }

    /// <summary>Runs an action on the selected subscription, or the one of the user in the drawer.</summary>
    async Task RunAdminSubActionAsync(Func<Guid, CancellationToken, Task<ApiResult<object>>> action, string done)
    {
        // The selected subscription row takes precedence over the subscription of the user in the
        // drawer.
        if ((SelectedAdminSub?.Id ?? AdminUserDetail?.SubscriptionDetail?.Id) is not { } id) return;
        var result = await action(id, CancellationToken.None);
        Status = result.Succeeded ? done : result.Message;
        if (!result.Succeeded) return;
        // The drawer is reloaded only when it is open on a user, before the section reload.
        if (AdminDrawerOpen && AdminDrawerMode == "user" && AdminUserDetail is { } user) await LoadAdminUserDetailAsync(user.Id);
        await LoadAdminSectionDataAsync();
    }
}
