/*
 * Runs the admin workspace of the shell view model: login, moving between sections, command
 * palette shortcuts, and the save, reset and delete commands for settings, announcements, offers,
 * notices, email templates, catalog tweaks, categories, the free pool, feature flags and
 * snapshots. Most commands call the _billing service. They then either patch a local collection
 * through helpers such as UpdateSetting or UpsertCatalogItem, or reload from the server through
 * LoadAdminSectionDataAsync or a refresh method. AdminSection decides which editor a shared
 * command acts on. AdminSettingsDirty, AdminLeavePrompt and _pendingAdminSection together form the
 * guard that stops a section change while settings are unsaved. The AdminContent* properties are
 * one editor buffer shared by announcements, offers and notices. Server failures are reported by
 * copying the result's message into Status, MailStatus, AdminStatus or AdminContentError.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Closing the login dialog leaves the typed credentials and any AdminStatus text as they are.
    /// </summary>
    [RelayCommand]
    private void CancelAdminLogin() => ShowAdminLogin = false;

    [RelayCommand]
    private async Task AdminLoginAsync()
    {
        // The previous error is cleared first, so a stale message does not stay visible during a
        // new attempt.
        AdminStatus = string.Empty;
        // The remember-session choice is passed to the token store before the login call runs.
        _tokens.SetPersist(AdminRememberSession);
        AdminLoginBusy = true;
        var result = await _auth.AdminLoginAsync(AdminUser, AdminPassword, CancellationToken.None);
        AdminLoginBusy = false;
        // The workspace opens only for a session whose role the server reports as admin.
        if (!result.Succeeded || !_entitlements.IsAdmin(_tokens.Load()))
        {
            // When the server gives no message, a fixed fallback text is shown. The same branch
            // covers a successful login whose stored token is not an admin's.
            AdminStatus = string.IsNullOrWhiteSpace(result.Message) ? "لا يمكن تسجيل الدخول." : result.Message;
            return;
        }

        // Order matters here: AdminSection must be set before LoadAdminSectionDataAsync runs,
        // because that method loads data for the current section.
        AdminUnlocked = true;
        ShowAdminLogin = false;
        AdminSection = SafetyCopy.AdminSectionOverview;
        Audit("تسجيل دخول أدمن", AdminUser, "INFO");
        await LoadAdminSectionDataAsync();
    }

    [RelayCommand]
    private async Task LoadAdminDashboardAsync()
    {
        // Nothing loads until a successful admin login has set AdminUnlocked.
        if (!AdminUnlocked) return;
        var ct = CancellationToken.None;
        // تحميل الإعدادات متوازياً مع الباقي.
        var settingsTask = LoadAdminSettingsAsync();

        // If the server returns null, an all-zero overview record is used
        // instead, so the dashboard bindings always have a value to show.
        AdminMetrics = (await _billing.AdminOverviewAsync(ct)).Value ?? new AdminOverviewDto();
        // The safety tiles read the nearest data the server has: the status checks, the feature
        // flags as switches and the error-level log entries as incidents.
        AdminHealth = (await _billing.AdminStatusAsync(ct)).Value?.Checks ?? [];
        // A null flag list becomes an empty array, which keeps ShowAdminFlags below working on a
        // value.
        AdminFlags = (await _billing.AdminFlagsAsync(ct)).Value ?? [];
        // A null page or null Items from the log query shows as no incidents.
        SafetyIncidents = (await _billing.AdminLogsAsync(null, "Error", "Newest", ct)).Value?.Items ?? [];
        // Runs only after AdminFlags has been assigned, so it sees the fresh list.
        ShowAdminFlags();
        // The settings task runs while the four calls above are awaited one after another.
        // Awaiting it last means the command finishes only once the settings have loaded too.
        await settingsTask;
    }

    [RelayCommand]
    private async Task OpenAdminSection(string? section)
    {
        // Unknown sections fall back to the overview. Leaving Settings with unsaved edits opens the
        // guard, which remembers where to go.
        var target = section is not null && (AdminNavItems.Contains(section) || SettingWorkspaceTabs.Contains(section) || section == "FreePool") ? section : SafetyCopy.AdminSectionOverview;
        // The guard fires only when the target differs from the current section. Reopening the
        // current section skips the prompt and reloads its data.
        if (AdminSettingsDirty && target != AdminSection)
        {
            // Kept for SaveThenLeaveAdminAsync. DiscardAdminSettingsAsync and ContinueAdminEditing
            // clear it without navigating.
            _pendingAdminSection = target;
            AdminLeavePrompt = true;
            return;
        }
        AdminSection = target;
        // The command palette opens sections from any page, so the Admin page is shown first.
        if (CurrentPage != "Admin") await NavigateAsync("Admin");
        await LoadAdminSectionDataAsync();
    }

    [RelayCommand]
    private Task SearchAdminUsersAsync()
    {
        // A new search always starts at page 1, so a query is not shown from a later page of an
        // older search.
        AdminUserPage = 1;
        return RefreshAdminUsersAsync();
    }

    [RelayCommand]
    private Task OpenAdminUserAsync(AdminUserRow row) => LoadAdminUserDetailAsync(row.Id);

    [RelayCommand]
    private void OpenAdminLog(AdminLogRow row) => OpenLogDetail(row);

    [RelayCommand]
    private void CloseAdminDrawer() => SetAdminDrawer("None");

    [RelayCommand]
    private void ToggleCommandPalette() => CommandPaletteOpen = !CommandPaletteOpen;

    [RelayCommand]
    private void CloseCommandPalette() => CommandPaletteOpen = false;
    [RelayCommand]
    private async Task RunCommandHitAsync(AdminSearchHit? hit)
    {
        CommandPaletteOpen = false;
        switch (hit?.Kind)
        {
            // A user hit is acted on only when its target parses as a Guid id. Hits of any
            // other kind are ignored after the palette closes.
            case "user" when Guid.TryParse(hit.Target, out var id):
                await LoadAdminUserDetailAsync(id);
                break;
            // A page hit goes through OpenAdminSection, so the same section check and
            // unsaved-settings guard apply to it.
            case "page":
                await OpenAdminSection(hit.Target);
                break;
        }
    }

    [RelayCommand]
    private async Task QuickCreateOffer()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Offers");
        // The fresh offer object is set after the section call returns, so the Offers editor
        // starts blank.
        SelectedOffer = new();
    }

    [RelayCommand]
    private async Task QuickCreatePlan()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Plans");
        // Reuses the plan editor's own reset instead of assigning fields here.
        NewAdminPlan();
    }

    [RelayCommand]
    private async Task QuickCreateTweak()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Tweaks");
        // No selected tweak leaves the editor empty, and its save creates a new tweak.
        SelectedCatalogTweak = null;
    }

    [RelayCommand]
    private async Task QuickCreateAnnouncement()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Announcements");
        // NewAnnouncement resets the shared content buffer to its defaults and closes the drawer.
        NewAnnouncement();
    }

    [RelayCommand]
    private async Task QuickSearchUser()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Users");
    }

    [RelayCommand]
    private async Task QuickViewLogs()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Logs");
    }

    [RelayCommand]
    private async Task QuickTestEmail()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Email");
        // Settings are loaded only when no email templates are held yet, before the preview is
        // requested.
        if (EmailTemplates.Count == 0) await LoadAdminSettingsAsync();
        await PreviewEmailTemplateAsync();
    }

    [RelayCommand]
    private async Task QuickMaintenance()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Settings");
        // Switches the settings page to one named group after opening Settings.
        SelectSettingGroup("الصيانة");
    }

    [RelayCommand]
    private async Task QuickPremium()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Plans");
    }

    [RelayCommand]
    private async Task QuickFeatures()
    {
        CommandPaletteOpen = false;
        await OpenAdminSection("Tweaks");
    }
    [RelayCommand]
    private Task SetAdminSettingsGroupAsync(string? group)
    {
        // A null or blank group falls back to the catch-all group name, so a group is always
        // selected.
        SelectSettingGroup(string.IsNullOrWhiteSpace(group) ? "الكل" : group);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void MarkSettingsDirty() => AdminSettingsDirty = true;

    [RelayCommand]
    private async Task SaveAdminSettingsAsync()
    {
        // The dirty entries are copied to an array first, because the loop reassigns AdminSettings
        // while it runs. A null list saves nothing.
        var dirty = (AdminSettings ?? []).Where(IsSettingDirty).ToArray();
        foreach (var setting in dirty)
        {
            // Settings are saved one at a time. A failed save leaves that entry unchanged locally,
            // so it is still counted as dirty.
            if ((await _billing.SaveAdminSettingAsync(setting.Key, setting.Value, null, CancellationToken.None)).Succeeded)
                AdminSettings = UpdateSetting(AdminSettings, setting.Key, setting.Value);
        }

        // The catalog is rebuilt once, after all saves, not once per setting.
        RebuildSettingsCatalog();
        // The flag is recomputed, not cleared. For example, with 3 dirty settings and one failed
        // save, it stays true.
        AdminSettingsDirty = AdminSettings.Any(IsSettingDirty);
    }
    [RelayCommand]
    private async Task DiscardAdminSettingsAsync()
    {
        // Discarding closes the guard without moving to the pending section, then reloads settings
        // from the server, replacing local edits.
        AdminSettingsDirty = false;
        AdminLeavePrompt = false;
        _pendingAdminSection = "";
        await LoadAdminSettingsAsync();
    }

    [RelayCommand]
    private Task ContinueAdminEditing()
    {
        // The user stays on the current section with edits intact, and the pending target is
        // dropped.
        AdminLeavePrompt = false;
        _pendingAdminSection = "";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SaveThenLeaveAdminAsync()
    {
        // The prompt closes and navigation goes ahead even if some settings failed to save.
        await SaveAdminSettingsAsync();
        AdminLeavePrompt = false;
        // The pending section is applied and then cleared so a later guard starts fresh.
        var section = _pendingAdminSection;
        _pendingAdminSection = "";
        // An empty pending section means the guard had no target, so nothing is navigated.
        if (section.Length > 0)
        {
            AdminSection = section;
            await LoadAdminSectionDataAsync();
        }
    }
    [RelayCommand]
    private async Task ResetAdminSettingAsync(AdminSettingDto? setting)
    {
        // A null command parameter is ignored.
        if (setting is null) return;
        var reset = await _billing.ResetAdminSettingAsync(setting.Key, CancellationToken.None);
        // The local list changes only when the reset succeeded and the server returned a value to
        // fall back to.
        if (reset.Succeeded && reset.Value?.Value is { } fallback)
        {
            AdminSettings = UpdateSetting(AdminSettings, setting.Key, fallback);
            RebuildSettingsCatalog();
        }
        // The == true comparison turns a null settings list into not dirty.
        AdminSettingsDirty = AdminSettings?.Any(IsSettingDirty) == true;
    }

    [RelayCommand]
    private async Task SaveOneAdminSettingAsync(AdminSettingDto? setting)
    {
        if (setting is null) return;
        // Saves just this setting. Other dirty settings stay dirty, and the flag below is
        // recomputed over the whole list.
        if ((await _billing.SaveAdminSettingAsync(setting.Key, setting.Value, null, CancellationToken.None)).Succeeded)
        {
            AdminSettings = UpdateSetting(AdminSettings, setting.Key, setting.Value);
            RebuildSettingsCatalog();
        }
        AdminSettingsDirty = AdminSettings?.Any(IsSettingDirty) == true;
    }

    [RelayCommand]
    private async Task SaveAdminContentItemAsync()
    {
        // Validation records only the first rule that fails. The error is cleared first so a
        // passed check shows none.
        AdminContentError = null;
        var title = AdminContentTitle.Trim();
        var body = AdminContentBody.Trim();

        // Announcement rules: a title, a body, two dates that parse, and an end that is not before
        // the start.
        if (AdminSection == "Content")
        {
            if (string.IsNullOrWhiteSpace(title))
                AdminContentError = "اكتب عنوان الإعلان أولاً.";
            else if (string.IsNullOrWhiteSpace(body))
                AdminContentError = "اكتب نص الإعلان قبل الحفظ.";
            else if (!DateTime.TryParse(AdminContentStart, out var start) || !DateTime.TryParse(AdminContentEnd, out var end))
                AdminContentError = "تاريخ النشر أو الانتهاء غير صالح.";
            else if (end < start)
                AdminContentError = "تاريخ الانتهاء لا يمكن أن يسبق تاريخ النشر.";
        }

        // Offer rules: a title, an optional discount that must be numeric once a trailing '%' is
        // trimmed, and valid, ordered dates.
        if (AdminSection == "Offers" && AdminContentError is null)
        {
            if (string.IsNullOrWhiteSpace(title))
                AdminContentError = "اكتب عنوان العرض أولاً.";
            else if (!string.IsNullOrWhiteSpace(AdminContentDiscountPreview) &&
                     !decimal.TryParse(AdminContentDiscountPreview.TrimEnd('%'), out _))
                AdminContentError = "نسبة الخصم يجب أن تكون رقماً صحيحاً.";
            else if (!DateTime.TryParse(AdminContentStart, out var start) || !DateTime.TryParse(AdminContentEnd, out var end))
                AdminContentError = "تاريخ العرض غير صالح.";
            else if (end < start)
                AdminContentError = "تاريخ انتهاء العرض لا يمكن أن يسبق البداية.";
        }

        // Any validation error stops the command before a server call. In a section other than
        // Content or Offers, nothing is saved and only the drawer closes.
        if (AdminContentError is not null) return;

        if (AdminSection == "Content")
        {
            var saved = await SaveAnnouncementItemAsync(AdminContentId, title, body, AdminContentStatus, AdminContentAudience, AdminContentStart, AdminContentEnd);
            if (!saved.Succeeded)
            {
                AdminContentError = saved.Message;
                return;
            }
            // The server's id is kept so the next save of this buffer updates the same
            // announcement. If none is returned, the old id stays.
            AdminContentId = saved.Value?.Id ?? AdminContentId;
            await RefreshContentAsync();
        }
        else if (AdminSection == "Offers")
        {
            // The discount is entered as a percentage (an optional trailing '%' is dropped), and
            // the value sent is the remainder. For example, "25%" sends 75. A blank discount sends
            // 100, meaning full price. This Parse cannot throw here because the validation above
            // already rejected any non-numeric value.
            // The offer goes through the one offer save, which reloads the offers.
            SelectedOffer.Title = title;
            SelectedOffer.Status = AdminContentStatus;
            SelectedOffer.StartAt = DateTimeOffset.Parse(AdminContentStart);
            SelectedOffer.EndAt = DateTimeOffset.Parse(AdminContentEnd);
            SelectedOffer.TargetAudience = AdminContentAudience;
            SelectedOffer.Discount =
                string.IsNullOrWhiteSpace(AdminContentDiscountPreview) ? 100 : 100 - decimal.Parse(AdminContentDiscountPreview.TrimEnd('%'));
            await SaveOfferAsync();
        }
        // A failed announcement save returned above, so the drawer stays open to show
        // AdminContentError.
        SetAdminDrawer("None");
    }

    [RelayCommand]
    private async Task SaveAdminFlagAsync(AdminFlagDto? flag)
    {
        // A null flag is ignored. Otherwise the section reloads whether or not the save worked, so
        // the view shows the server's state.
        if (flag is null) return;
        var saved = await _billing.SaveAdminFlagAsync(flag, CancellationToken.None);
        if (!saved.Succeeded) Status = saved.Message;
        await LoadAdminSectionDataAsync();
    }

    [RelayCommand]
    private async Task SaveAdminContentAsync()
    {
        if (SelectedAdminContent is not { } content) return;
        // Same pattern as the flag save: a failure message goes to Status, then the section
        // reloads either way.
        var saved = await _billing.SaveAdminContentAsync(content.Key, content.Value, CancellationToken.None);
        if (!saved.Succeeded) Status = saved.Message;
        await LoadAdminSectionDataAsync();
    }

    [RelayCommand]
    private async Task SaveEmailTemplateAsync()
    {
        if (SelectedEmailTemplate is not { } template) return;
        var saved = await _billing.SaveEmailTemplateAsync(template, CancellationToken.None);
        // The template list is reloaded after every save attempt, successful or not.
        MailStatus = saved.Succeeded ? $"Template {template.Key} saved." : saved.Message;
        EmailTemplates = Loaded(await _billing.EmailTemplatesAsync(CancellationToken.None), EmailTemplates);
    }

    [RelayCommand]
    private async Task TestEmailTemplateAsync()
    {
        if (SelectedEmailTemplate is not { } template) return;
        var result = await _billing.TestEmailTemplateAsync(template.Key, CancellationToken.None);
        // On success with a value, the test's own message is shown; otherwise the result's message
        // is shown.
        MailStatus = result.Succeeded && result.Value is not null ? result.Value.Message : result.Message;
    }

    [RelayCommand]
    private async Task SaveAnnouncementAsync()
    {
        AdminContentError = null;
        var title = AdminContentTitle.Trim();
        var body = AdminContentBody.Trim();

        // Same rules as the announcement branch of SaveAdminContentItemAsync. This command patches
        // the local list rather than refreshing from the server.
        if (string.IsNullOrWhiteSpace(title))
            AdminContentError = "اكتب عنوان الإعلان أولاً.";
        else if (string.IsNullOrWhiteSpace(body))
            AdminContentError = "اكتب نص الإعلان قبل الحفظ.";
        else if (!DateTime.TryParse(AdminContentStart, out var start) || !DateTime.TryParse(AdminContentEnd, out var end))
            AdminContentError = "تاريخ النشر أو الانتهاء غير صالح.";
        else if (end < start)
            AdminContentError = "تاريخ الانتهاء لا يمكن أن يسبق تاريخ النشر.";
        else
        {
            var saved = await SaveAnnouncementItemAsync(AdminContentId, title, body, AdminContentStatus, AdminContentAudience, AdminContentStart, AdminContentEnd);
            // The server's copy replaces or joins the local list.
            if (!saved.Succeeded) AdminContentError = saved.Message;
            else if (saved.Value is { } item)
            {
                AdminContentId = item.Id;
                // The drawer closes only when the server returned the saved item. A success with
                // no value leaves both the list and the drawer unchanged.
                AdminAnnouncements = UpsertContentItem(AdminAnnouncements, item);
                SetAdminDrawer("None");
            }
        }
    }

    [RelayCommand]
    private void NewAnnouncement()
    {
        // A null id marks the buffer as a new item, so the next save creates instead of updating.
        AdminContentId = null;
        AdminContentTitle = string.Empty;
        AdminContentBody = string.Empty;
        AdminContentStatus = "قيد المراجعة";
        AdminContentAudience = "كل المشتركين";
        // Dates use the yyyy-MM-dd form, which the DateTime.TryParse checks in the save commands
        // accept. The end is the start plus seven days.
        AdminContentStart = DateTime.Today.ToString("yyyy-MM-dd");
        AdminContentEnd = DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");
        AdminContentError = null;

        SetAdminDrawer("None");
    }
    [RelayCommand]
    private async Task DeleteAnnouncementAsync()
    {
        // The item is removed locally once the server deleted it. No id means an unsaved item, so
        // nothing is sent.
        if (AdminContentId is { } id)
        {
            var deleted = await _billing.DeleteAnnouncementAsync(id, CancellationToken.None);
            if (!deleted.Succeeded)
            {
                AdminContentError = deleted.Message;
                return;
            }
            // The item is dropped locally by id, without reloading the list.
            AdminAnnouncements = AdminAnnouncements.Where(x => x.Id != id).ToList();
        }

        SetAdminDrawer("None");
        // Title, body, id and error are cleared. Status, audience and dates keep their last
        // values.
        AdminContentId = null;
        AdminContentTitle = string.Empty;
        AdminContentBody = string.Empty;
        AdminContentError = null;
    }

    [RelayCommand]
    private async Task SendNoticeAsync()
    {
        AdminContentError = null;
        var title = AdminContentTitle.Trim();
        var body = AdminContentBody.Trim();
        // The trimmed audience must match an entry of MessageAudiences exactly.
        var target = AdminContentAudience.Trim();

        if (string.IsNullOrWhiteSpace(title))
            AdminContentError = "اكتب عنوان الرسالة أولاً.";
        else if (string.IsNullOrWhiteSpace(body))
            AdminContentError = "اكتب نص الرسالة قبل الإرسال.";
        else if (!MessageAudiences.Contains(target))
            AdminContentError = "اختر فئة مستلمين صالحة.";

        if (AdminContentError is not null) return;

        // A notice is stored as a new, published announcement with no id and no dates, through the
        // same helper as announcement saves.
        var sent = await SaveAnnouncementItemAsync(null, title, body, "منشور", target, null, null);
        if (!sent.Succeeded) AdminContentError = sent.Message;
        // Users and content are refreshed even when sending failed.
        await RefreshAdminUsersAsync();
        await RefreshContentAsync();
    }

    [RelayCommand]
    private async Task CreateNoticeAsync()
    {
        // The draft is sent as typed; once the server stored it a fresh draft starts.
        var created = await _billing.CreateNoticeAsync(DraftNotice, CancellationToken.None);
        AdminContentError = created.Succeeded ? null : created.Message;
        // The new draft starts with fixed Type and Audience defaults.
        if (created.Succeeded) DraftNotice = new() { Type = "INFO", Audience = "Everyone" };
        await RefreshContentAsync();
    }

    [RelayCommand]
    private async Task SaveCatalogTweakAsync()
    {
        // A blank title makes the save a silent no-op.
        if (string.IsNullOrWhiteSpace(EditorTitle))
            return;

        // A new tweak gets a generated key made of "tweak." plus the first 8 hex characters of a
        // GUID, for example "tweak.3f9a1c0b". An existing tweak keeps its key, so the upsert
        // replaces it rather than adding a duplicate.
        // An existing tweak keeps its other fields.
        var name = string.IsNullOrWhiteSpace(SelectedCatalogTweak?.OptimizerId) ? $"tweak.{Guid.NewGuid().ToString("N")[..8]}" : SelectedCatalogTweak!.OptimizerId;
        // An existing tweak is changed in place, so the fields not set below keep their values. A
        // new tweak starts with a default Risk.
        var item = SelectedCatalogTweak ?? new AdminCatalogTweak { Risk = "طبيعي" };
        item.OptimizerId = name;
        item.Name = EditorTitle.Trim();
        item.Description = EditorDescription.Trim();
        item.Category = EditorCategory;
        item.Enabled = EditorIsActive;
        var saved = await _billing.SaveCatalogTweakAsync(item, CancellationToken.None);
        if (!saved.Succeeded)
        {
            Status = saved.Message;
            return;
        }
        // The server's copy is preferred. The local object is used when the server returns none.
        item = saved.Value ?? item;
        AdminCatalog = UpsertCatalogItem(AdminCatalog, item);
        SelectedCatalogTweak = item;
    }

    [RelayCommand]
    private async Task SaveCategoryAsync()
    {
        if (string.IsNullOrWhiteSpace(EditorTitle))
            return;

        // An existing category keeps its original key even if its title changes. A new category
        // uses the trimmed title as its key.
        // A new category is created on the server.
        var name = string.IsNullOrWhiteSpace(SelectedCategory?.Key) ? EditorTitle.Trim() : SelectedCategory!.Key;
        // SortOrder carries over from the selected category, or 0 for a new one.
        var item = new AdminCategoryDto { Key = name, Name = EditorTitle.Trim(), Description = EditorDescription.Trim(), SortOrder = SelectedCategory?.SortOrder ?? 0 };
        // No selected category means a create call; otherwise the existing category is saved.
        var saved = SelectedCategory is null
            ? await _billing.CreateCategoryAsync(item.Key, item.Name, item.Description, CancellationToken.None)
            : await _billing.SaveCategoryAsync(item, CancellationToken.None);
        if (!saved.Succeeded)
        {
            Status = saved.Message;
            return;
        }
        AdminCategories = UpsertCatalogItem(AdminCategories, saved.Value ?? item);
        // Afterwards, the first tweak in this category is selected, or null if it has none.
        SelectedCatalogTweak = AdminCatalog.FirstOrDefault(x => x.Category == name);
    }

    [RelayCommand]
    private async Task CreateCategoryAsync()
    {
        // With no title typed, a numbered default is used. For example, with 4 categories the
        // number is 5.
        var title = string.IsNullOrWhiteSpace(EditorTitle) ? $"فئة جديدة {AdminCategories.Count + 1}" : EditorTitle.Trim();
        // A non-blank EditorSearch is used as the category key; otherwise the title doubles as the
        // key.
        var name = string.IsNullOrWhiteSpace(EditorSearch) ? title : EditorSearch.Trim();
        var category = await _billing.CreateCategoryAsync(name, title, EditorDescription.Trim(), CancellationToken.None);
        if (!category.Succeeded)
        {
            Status = category.Message;
            return;
        }
        AdminCategories = UpsertCatalogItem(AdminCategories, category.Value ?? new AdminCategoryDto { Key = name, Name = title });
        // The editor is emptied so the next create starts from a blank title and description.
        SelectedCatalogTweak = null;
        EditorTitle = string.Empty;
        EditorDescription = string.Empty;
    }

    [RelayCommand]
    private async Task ToggleFreePoolAsync(AdminFreePoolRow? row)
    {
        if (row is null) return;

        // The matching row is replaced with the server's flipped copy. Assigning a
        // new array notifies the bound views.
        var saved = await _billing.SaveFreePoolAsync(row.OptimizerId, !row.Eligible, CancellationToken.None);
        if (!saved.Succeeded)
        {
            Status = saved.Message;
            return;
        }
        // If the server returns no row, a local copy with Eligible flipped is used. For example,
        // an eligible row becomes ineligible.
        AdminFreePool = AdminFreePool.Select(item => item.OptimizerId == row.OptimizerId ? saved.Value ?? new AdminFreePoolRow { OptimizerId = row.OptimizerId, Eligible = !row.Eligible } : item).ToArray();
    }

    [RelayCommand]
    private async Task RandomizeFreePoolAsync()
    {
        // The server draws a new random pool of the same size as the current free selection.
        var drawn = await _billing.RandomizeFreePoolAsync(AdminFreePool.Count(x => x.Eligible), CancellationToken.None);
        // The pool is replaced only when the draw succeeded and returned rows.
        if (drawn.Succeeded && drawn.Value is not null) AdminFreePool = drawn.Value;
        else Status = drawn.Message;
    }

    [RelayCommand]
    private async Task BulkCatalogAsync(string? mode)
    {
        var ct = CancellationToken.None;
        // In the Announcements section, modes only prefill the editor and return without a server
        // call. A null mode gets the default preset.
        if (AdminSection == "Announcements")
        {
            MessageTargetMode = mode ?? "سريع";
            EditorTitle = mode switch
            {
                "طارئ" => "إشعار طارئ",
                "صيانة" => "رسالة صيانة",
                _ => "رسالة سريعة"
            };
            EditorSearch = mode == "صيانة" ? "التشخيص" : "التحسينات";
            EditorGlyph = mode switch
            {
                "طارئ" => "⚠",
                "صيانة" => "صيانة",
                _ => "رسالة"
            };
            return;
        }

        // Free pool modes send one call per row that needs changing and ignore each result. For
        // example, 10 rows with 3 eligible send 7 calls for activation.
        if (AdminSection == "FreePool")
        {
            var items = AdminFreePool.ToList();
            if (mode == "تنشيط")
            {
                foreach (var item in items.Where(x => !x.Eligible))
                    await _billing.SaveFreePoolAsync(item.OptimizerId, true, ct);
            }
            else if (mode == "إيقاف")
            {
                foreach (var item in items.Where(x => x.Eligible))
                    await _billing.SaveFreePoolAsync(item.OptimizerId, false, ct);
            }
            else if (mode == "خلط")
            {
                // The draw's result is ignored here. The reload below shows its outcome.
                await _billing.RandomizeFreePoolAsync(items.Count(x => x.Eligible), ct);
            }

            // If the reload fails, the current list is kept.
            AdminFreePool = (await _billing.AdminFreePoolAsync(ct)).Value ?? AdminFreePool;
            return;
        }

        // For other sections, an unrecognised mode leaves the title and category as they were.
        EditorTitle = mode switch
        {
            "تنشيط" => "تنشيط جماعي للميزات",
            "إيقاف" => "إيقاف جماعي للميزات",
            "استيراد" => "استيراد وانتشار الميزات",
            "أفضل" => "اختيار أفضل الميزات آمناً",
            "ترتيب" => "إعادة ترتيب وعرض الميزات",
            _ => EditorTitle
        };
        EditorCategory = mode switch
        {
            "استيراد" => "استيراد",
            "أفضل" => "أفضل الميزات",
            "ترتيب" => "ترتيب",
            _ => EditorCategory
        };

        // Holds the outcome of whichever branch runs, so failures are handled once below.
        ApiResult<object> done;
        if (mode == "تنشيط")
        {
            // Every tweak of the catalog is enabled on the server in one bulk call.
            done = await _billing.BulkCatalogAsync("enable", AdminCatalog.Select(x => x.OptimizerId), ct);
        }
        else if (mode == "إيقاف")
        {
            // Disables every catalog tweak in one bulk call.
            done = await _billing.BulkCatalogAsync("disable", AdminCatalog.Select(x => x.OptimizerId), ct);
        }
        else if (mode == "استيراد")
        {
            // Import creates a single enabled tweak from the editor fields. Its key is "bulk."
            // plus the full 32-character GUID.
            var imported = await _billing.SaveCatalogTweakAsync(new AdminCatalogTweak { OptimizerId = $"bulk.{Guid.NewGuid():N}", Name = EditorTitle, Description = EditorDescription, Category = EditorCategory, Risk = "نسخة5", Enabled = true }, ct);
            // The typed result is rewrapped as ApiResult<object>, keeping its status and message
            // on failure.
            done = imported.Succeeded ? ApiResult<object>.Ok(imported.Value) : ApiResult<object>.Fail(imported.Status, imported.Message);
        }
        else
        {
            // This branch handles "أفضل", "ترتيب" and any unrecognised mode. It sorts active
            // tweaks first, then by name.
            // That order is sent to the server.
            var ordered = AdminCatalog.OrderByDescending(x => x.Enabled).ThenBy(x => x.Name).Select(x => x.OptimizerId).ToList();
            // Only "أفضل" maps to "best"; every other mode sends "order". For example, A enabled,
            // B disabled and C enabled are sent as A, C, B.
            done = await _billing.BulkCatalogAsync(mode == "أفضل" ? "best" : "order", ordered, ct);
        }

        if (!done.Succeeded) Status = done.Message;
        // The catalog is reloaded after every bulk action. A failed reload keeps the current list.
        AdminCatalog = (await _billing.AdminCatalogAsync(ct)).Value ?? AdminCatalog;
    }
    [RelayCommand]
    private async Task RestoreSnapshotAsync(ConfigSnapshotDto? snap)
    {
        if (snap is null) return;
        // On a failed restore, nothing is reloaded or audited. On success, settings load first,
        // then the snapshots for the selected key, and the catalog is rebuilt last.
        if ((await _billing.RestoreSnapshotAsync(snap.Id, CancellationToken.None)).Succeeded)
        {
            await LoadAdminSettingsAsync();
            await LoadSnapshotsForSelectedKeyAsync();
            RebuildSettingsCatalog();
            Audit("استرجاع نسخة", snap.TargetId, "تنبيه");
        }
    }

    [RelayCommand]
    private Task LoadSettingSnapshotsAsync(AdminSettingDto? setting)
    {
        // A null setting keeps the current SelectedSnapshotKey and only reloads its snapshots.
        if (setting is not null) SelectedSnapshotKey = setting.Key;
        return LoadSnapshotsForSelectedKeyAsync();
    }

    [RelayCommand]
    private void ToggleAdminHelp() => AdminHelpOpen = !AdminHelpOpen;
}
