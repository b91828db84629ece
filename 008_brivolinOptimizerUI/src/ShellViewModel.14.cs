using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Admin;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Background;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [RelayCommand]
    private void CancelAdminLogin() => ShowLoginAuxiliaryPanel = false;

    [RelayCommand]
    private async Task AdminLoginAsync()
    {
        LoginError = string.Empty;
        var hwid = SystemHardwareProbe.GetStableHardwareId();
        // Each attempt sends a new 32-hex-character identifier (the GUID "N" format has no dashes)
        // along with the stable hardware id.
        var req = new AdminLoginRequest(LoginUsernameOrEmail, LoginPassword, Guid.NewGuid().ToString("N"), hwid);
        var result = await AdminClient.LoginAsync(req);
        if (!result.Success)
        {
            // When the server gives no error text, a generic sign-in failure message is shown.
            LoginError = result.Error ?? "لا يمكن تسجيل الدخول.";
            return;
        }

        // Sign-in always lands on the dashboard and records an audit entry.
        IsLoggedIn = true;
        ActiveView = AdminSection.Dashboard;
        OpenAuditTrail("تسجيل دخول أدمن");
    }

    [RelayCommand]
    private async Task LoadAdminDashboardAsync()
    {
        // تحميل الإعدادات متوازياً مع الباقي.
        var settingsTask = LoadAdminSettingsAsync();

        // If the server returns null, an all-zero analytics record with empty breakdowns is used
        // instead, so the dashboard bindings always have a value to show.
        Analytics = await AdminClient.GetAnalyticsAsync() ?? new AdminAnalyticsDto(0, 0, 0, 0, 0, 0, 0, 0, 0, new Dictionary<string, int>(), new Dictionary<string, int>(), DateTimeOffset.UtcNow);
        SafetyHub = await AdminClient.GetSafetyHubAsync() ?? new SafetyHubDto(0, 0);
        AdminSettings = await AdminClient.GetSettingsAsync();
        KillSwitches = await AdminClient.GetKillSwitchesAsync();
        SafetyIncidents = await AdminClient.GetSafetyIncidentsAsync();
        RebuildMonitorFilter();
        await settingsTask;
    }

    [RelayCommand]
    private Task OpenAdminSection(string? section) => OpenAdminSection(Enum.TryParse<AdminSection>(section, out var s) ? s : AdminSection.Dashboard);

    [RelayCommand]
    private Task SearchAdminUsersAsync()
    {
        // A new search always restarts from the first page.
        CurrentPage = 1;
        return RefreshAdminUsersAsync();
    }

    [RelayCommand]
    private Task OpenAdminUserAsync(AdminUserRow row) => LoadAdminUserDetailAsync(row.Id);

    [RelayCommand]
    private void OpenAdminLog(AdminLogRow row) => OpenLogDetail(row);

    [RelayCommand]
    private void CloseAdminDrawer() => ActiveDrawer = AdminDrawerType.None;

    [RelayCommand]
    private void ToggleCommandPalette() => CommandPaletteVisible = !CommandPaletteVisible;

    [RelayCommand]
    private void CloseCommandPalette() => CommandPaletteVisible = false;
    [RelayCommand]
    private async Task RunCommandHitAsync(AdminSearchHit? hit)
    {
        CommandPaletteVisible = false;
        switch (hit?.Kind)
        {
            // A user hit is acted on only when its target parses as an integer id. Hits of any
            // other kind are ignored after the palette closes.
            case "user" when int.TryParse(hit.Target, out var id):
                await LoadAdminUserDetailAsync(id);
                break;
            case "page":
                // Unknown page targets fall back to the dashboard.
                ActiveView = hit.Target switch { "Users" => AdminSection.Users, "CommercialInsights" => AdminSection.CommercialInsights, _ => AdminSection.Dashboard };
                await RefreshAdminViewAsync();
                break;
        }
    }

    [RelayCommand]
    private async Task QuickCreateOffer()
    {
        CommandPaletteVisible = false;
        ActiveView = AdminSection.Plans;
        ActiveDrawer = AdminDrawerType.Promotion;
        await RefreshAdminViewAsync();
    }

    [RelayCommand]
    private async Task QuickCreatePlan()
    {
        CommandPaletteVisible = false;
        ActiveView = AdminSection.Plans;
        ActiveDrawer = AdminDrawerType.Plan;
        await RefreshAdminViewAsync();
    }

    [RelayCommand]
    private async Task QuickCreateTweak()
    {
        CommandPaletteVisible = false;
        ActiveView = AdminSection.Tweaks;
        ActiveDrawer = AdminDrawerType.Tweak;
        await RefreshAdminViewAsync();
    }

    [RelayCommand]
    private async Task QuickCreateAnnouncement()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Notices);
        NewAnnouncement();
    }

    [RelayCommand]
    private async Task QuickSearchUser()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Users);
    }

    [RelayCommand]
    private async Task QuickViewLogs()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Logs);
    }

    [RelayCommand]
    private async Task QuickTestEmail()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Settings);
        // Templates are loaded first if none are present, so the preview has something to render.
        if (AdminEmailTemplates.Count == 0) await LoadAdminSettingsAsync();
        await PreviewEmailTemplateAsync();
    }

    [RelayCommand]
    private async Task QuickMaintenance()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Settings);
        SelectSettingGroup("الصيانة");
    }

    [RelayCommand]
    private async Task QuickPremium()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Plans);
    }

    [RelayCommand]
    private async Task QuickFeatures()
    {
        CommandPaletteVisible = false;
        await OpenAdminSection(AdminSection.Tweaks);
    }
    [RelayCommand]
    private Task SetAdminSettingsGroupAsync(string? group)
    {
        // A blank or null group selects "الكل", which shows all settings.
        SelectSettingGroup(string.IsNullOrWhiteSpace(group) ? "الكل" : group);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void MarkSettingsDirty() => HasUnsavedSettings = true;

    [RelayCommand]
    private async Task SaveAdminSettingsAsync()
    {
        // ToArray takes a fixed snapshot of the dirty settings before the loop. This matters
        // because each successful save replaces AdminSettings while the loop is still running.
        var dirty = (AdminSettings ?? []).Where(IsSettingDirty).ToArray();
        foreach (var setting in dirty)
        {
            if (await AdminClient.SaveSettingAsync(setting.Key, setting.Value))
                AdminSettings = UpdateSetting(AdminSettings, setting.Key, setting.Value);
        }

        RebuildSettingsCatalog();
        // AdminSettings is reassigned inside the loop, so the dirty check runs again against the
        // updated list rather than the snapshot.
        HasUnsavedSettings = dirty.Length > 0 && AdminSettings.Count(IsSettingDirty) == 0;
        if (ActiveView == AdminSection.Acquisition) RebuildAcquisitionDashboard();
        if (ActiveView == AdminSection.Experiments) RebuildExperimentBoard();
    }
    [RelayCommand]
    private async Task DiscardAdminSettingsAsync()
    {
        // Local flags are cleared before reloading, so the guard closes even if the reload fails.
        HasUnsavedSettings = false;
        ShowUnsavedChangesGuard = false;
        PendingSettingsLeave = null;
        await LoadAdminSettingsAsync();
        if (ActiveView == AdminSection.Experiments) RebuildExperimentBoard();
    }

    [RelayCommand]
    private Task ContinueAdminEditing()
    {
        ShowUnsavedChangesGuard = false;
        PendingSettingsLeave = null;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SaveThenLeaveAdminAsync()
    {
        // The save runs before the guard closes and navigation happens. Navigation still goes
        // ahead even if some settings failed to save.
        await SaveAdminSettingsAsync();
        ShowUnsavedChangesGuard = false;
        // A pending section takes precedence over a pending drawer, and only one of them is
        // applied. Both are then cleared so a later guard starts fresh.
        if (PendingActiveView is { } section) ActiveView = section;
        else if (PendingAdminDrawer is { } drawer) ActiveDrawer = drawer;
        PendingActiveView = null;
        PendingAdminDrawer = null;
        PendingSettingsLeave = null;
    }
    [RelayCommand]
    private async Task ResetAdminSettingAsync(AdminSettingDto? setting)
    {
        if (setting is null) return;
        // The fallback value is both saved and stored locally, but only when the server accepts
        // the save.
        var fallback = AdminClient.GetSettingFallback(setting.Key);
        if (await AdminClient.SaveSettingAsync(setting.Key, fallback))
        {
            AdminSettings = UpdateSetting(AdminSettings, setting.Key, fallback);
            RebuildSettingsCatalog();
        }
        // The unsaved flag is recomputed from all settings, so other pending edits keep it set.
        HasUnsavedSettings = AdminSettings?.Any(IsSettingDirty) == true;
    }

    [RelayCommand]
    private async Task SaveOneAdminSettingAsync(AdminSettingDto? setting)
    {
        if (setting is null) return;
        if (await AdminClient.SaveSettingAsync(setting.Key, setting.Value))
        {
            AdminSettings = UpdateSetting(AdminSettings, setting.Key, setting.Value);
            RebuildSettingsCatalog();
        }
        HasUnsavedSettings = AdminSettings?.Any(IsSettingDirty) == true;
    }

    [RelayCommand]
    private async Task SaveAdminContentItemAsync()
    {
        AdminContentError = null;
        var title = AdminContentTitle.Trim();
        var body = AdminContentBody.Trim();

        if (ActiveView == AdminSection.Content)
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

        // Both dates must parse, and an end date equal to the start date is accepted.
        if (ActiveView == AdminSection.Offers && AdminContentError is null)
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

        // Validation happens before anything is sent. Offer checks run only when the content
        // checks left no error, and the first failing rule wins.
        if (AdminContentError is not null) return;

        if (ActiveView == AdminSection.Content)
        {
            await AdminClient.SaveAnnouncementAsync(AdminContentId, title, body, AdminContentStatus, AdminContentStart, AdminContentEnd);
            // The list returns to page 1 after saving, so a new or changed item is not hidden on a
            // later page.
            CurrentPage = 1;
            await RefreshContentAsync();
        }
        else if (ActiveView == AdminSection.Offers)
        {
            // The discount is entered as a percentage (an optional trailing '%' is dropped), and
            // the value sent is the remainder. For example, "25%" sends 75. A blank discount sends
            // 100, meaning full price. This Parse cannot throw here because the validation above
            // already rejected any non-numeric value.
            await AdminClient.SavePromotionAsync(AdminContentId, title, AdminContentStatus, AdminContentStart, AdminContentEnd, AdminContentAudience,
                string.IsNullOrWhiteSpace(AdminContentDiscountPreview) ? 100 : 100 - decimal.Parse(AdminContentDiscountPreview.TrimEnd('%')));
            CurrentPage = 1;
            await RefreshOffersAsync();
        }
        ActiveDrawer = AdminDrawerType.None;
        // The drawer's dirty flag is cleared only after a successful save path. An early return on
        // a validation error leaves it set.
        _drawerDirty = false;
    }

    [RelayCommand]
    private async Task SaveAdminFlagAsync(AdminFlagDto? flag)
    {
        if (flag is null) return;
        await AdminClient.SaveFlagAsync(flag.Name, flag.IsActive);
        await RefreshAdminViewAsync();
    }

    [RelayCommand]
    private Task SaveAnnouncementAsync()
    {
        AdminContentError = null;
        var title = AdminContentTitle.Trim();
        var body = AdminContentBody.Trim();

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
            var item = new AdminAnnouncementDto(AdminContentId, title, body, AdminContentStatus, AdminContentAudience, AdminContentStart, AdminContentEnd);
            // This only updates the local list; it makes no server call.
            AnnouncementItems = UpsertContentItem(AnnouncementItems, item);
            CurrentPage = 1;
            RebuildContentSummary();
            ActiveDrawer = AdminDrawerType.None;
            RebuildOverview();
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private void NewAnnouncement()
    {
        AdminContentId = 0;
        AdminContentTitle = string.Empty;
        AdminContentBody = string.Empty;
        AdminContentStatus = "قيد المراجعة";
        AdminContentAudience = "كل المشتركين";
        // Dates use the yyyy-MM-dd format, and the default publishing window runs from today to
        // seven days later.
        AdminContentStart = DateTime.Today.ToString("yyyy-MM-dd");         AdminContentEnd = DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");         AdminContentError = null;

        ActiveDrawer = AdminDrawerType.None;
        RebuildOverview();
    }
    [RelayCommand]
    private Task DeleteAnnouncementAsync()
    {
        // Assigning a new list, even when nothing was removed, replaces the property instance so
        // its change is raised. An id of 0 means an unsaved item, so nothing is removed.
        if (AdminContentId > 0)
            AnnouncementItems = AnnouncementItems.Where(x => x.Id != AdminContentId).ToList();
        else
            AnnouncementItems = AnnouncementItems.ToList();
        RebuildContentSummary();

        ActiveDrawer = AdminDrawerType.None;
        AdminContentTitle = string.Empty;
        AdminContentBody = string.Empty;
        AdminContentError = null;
        RebuildOverview();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SendNoticeAsync()
    {
        AdminContentError = null;
        var title = AdminContentTitle.Trim();
        var body = AdminContentBody.Trim();
        var target = AdminContentAudience.Trim();

        if (string.IsNullOrWhiteSpace(title))
            AdminContentError = "اكتب عنوان الرسالة أولاً.";
        else if (string.IsNullOrWhiteSpace(body))
            AdminContentError = "اكتب نص الرسالة قبل الإرسال.";
        else if (!MessageAudiences.Contains(target))
            AdminContentError = "اختر فئة مستلمين صالحة.";

        if (AdminContentError is not null) return;

        // A null id creates a new announcement, which is published immediately to the selected
        // audience.
        await AdminClient.SaveAnnouncementAsync(null, title, body, "منشور", target);
        // Recipients and announcements are reloaded from the server after sending, so the message
        // center reflects what the server actually stored.
        MessageRecipients = await AdminClient.GetUsersAsync();
        AnnouncementItems = await AdminClient.GetAnnouncementsAsync();
        RebuildMessageCenter();
        RebuildOverview();
    }

    [RelayCommand]
    private Task SaveCatalogTweakAsync()
    {
        if (string.IsNullOrWhiteSpace(EditorTitle))
            return Task.CompletedTask;

        // A new tweak gets a generated key made of "tweak." plus the first 8 hex characters of a
        // GUID, for example "tweak.3f9a1c0b". An existing tweak keeps its key, so the upsert
        // replaces it rather than adding a duplicate.
        var name = string.IsNullOrWhiteSpace(SelectedCatalogTweak?.Name) ? $"tweak.{Guid.NewGuid().ToString("N")[..8]}" : SelectedCatalogTweak!.Name;
        var item = new AdminTweakDto(name, EditorTitle.Trim(), EditorDescription.Trim(), EditorCategory, "طبيعي", EditorIsActive);
        CatalogTweaks = UpsertCatalogItem(CatalogTweaks, item);
        SelectedCatalogTweak = item;
        RebuildOverview();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SaveCategoryAsync()
    {
        if (string.IsNullOrWhiteSpace(EditorTitle))
            return Task.CompletedTask;

        // An existing category keeps its original key even if its title changes. A new category
        // uses the trimmed title as its key.
        var name = string.IsNullOrWhiteSpace(SelectedCategory?.Name) ? EditorTitle.Trim() : SelectedCategory!.Name;
        var item = new AdminCategoryDto(name, EditorTitle.Trim(), EditorGlyph.Trim(), EditorAccent.Trim(), EditorIsActive);
        CatalogCategories = UpsertCatalogItem(CatalogCategories, item);
        // Selection moves to the first tweak in the saved category, or to null if that category
        // has none.
        SelectedCatalogTweak = CatalogTweaks.FirstOrDefault(x => x.Category == name);
        RebuildOverview();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task CreateCategoryAsync()
    {
        // If no title is given, a numbered default is built from the current count. For example,
        // with 3 categories the title becomes "فئة جديدة 4".
        var title = string.IsNullOrWhiteSpace(EditorTitle) ? $"فئة جديدة {CatalogCategories.Count + 1}" : EditorTitle.Trim();
        // The search box doubles as an explicit key. When it is blank, the title is used as the
        // key.
        var name = string.IsNullOrWhiteSpace(EditorSearch) ? title : EditorSearch.Trim();
        // A blank glyph falls back to "◇" and a blank accent falls back to "#2563EB". New
        // categories always start active.
        var category = new AdminCategoryDto(name, title, string.IsNullOrWhiteSpace(EditorGlyph) ? "◇" : EditorGlyph.Trim(), string.IsNullOrWhiteSpace(EditorAccent) ? "#2563EB" : EditorAccent.Trim(), true);
        CatalogCategories = UpsertCatalogItem(CatalogCategories, category);
        SelectedCatalogTweak = null;
        EditorTitle = string.Empty;
        EditorDescription = string.Empty;
        RebuildOverview();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ToggleFreePoolAsync(AdminFreePoolRow? row)
    {
        if (row is null) return Task.CompletedTask;

        // Records are immutable, so the matching row is replaced with a flipped copy. Assigning a
        // new array notifies the bound views.
        FreePoolItems = FreePoolItems.Select(item => item.Id == row.Id ? item with { IsActive = !item.IsActive } : item).ToArray();
        RebuildPlansPricing();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task RandomizeFreePoolAsync()
    {
        var random = Random.Shared;
        // This shuffles by sorting on random keys. The pool's contents are unchanged and only
        // their order differs.
        FreePoolItems = FreePoolItems.OrderBy(_ => random.Next()).ToArray();
        RebuildPlansPricing();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task BulkCatalogAsync(string? mode)
    {
        if (ActiveView == AdminSection.Announcements)
        {
            // A null mode falls back to the quick-message mode.
            MessageTargetMode = mode ?? "سريع";
            EditorTitle = mode switch
            {
                "طارئ" => "إشعار طارئ",
                "صيانة" => "رسالة صيانة",
                _ => "رسالة سريعة"
            };
            // Only the maintenance mode targets the diagnostics area. Every other mode, including
            // null, targets optimizations.
            EditorSearch = mode == "صيانة" ? "التشخيص" : "التحسينات";
            EditorGlyph = mode switch
            {
                "طارئ" => "⚠",
                "صيانة" => "صيانة",
                _ => "رسالة"
            };
            return Task.CompletedTask;
        }

        if (ActiveView == AdminSection.FreePool)
        {
            var items = FreePoolItems.ToList();
            if (mode == "تنشيط")
            {
                for (var i = 0; i < items.Count; i++)
                    items[i] = items[i] with { IsActive = true };
            }
            else if (mode == "إيقاف")
            {
                for (var i = 0; i < items.Count; i++)
                    items[i] = items[i] with { IsActive = false };
            }
            else if (mode == "خلط")
            {
                items = items.OrderBy(_ => Random.Shared.Next()).ToList();
            }

            FreePoolItems = items;
            RebuildPlansPricing();
            return Task.CompletedTask;
        }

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

        if (mode == "تنشيط")
        {
            // Each element is replaced in place with an activated copy. The list instance itself
            // stays the same.
            for (var i = 0; i < CatalogTweaks.Count; i++)
                CatalogTweaks[i] = CatalogTweaks[i] with { IsActive = true };
        }
        else if (mode == "إيقاف")
        {
            for (var i = 0; i < CatalogTweaks.Count; i++)
                CatalogTweaks[i] = CatalogTweaks[i] with { IsActive = false };
        }
        else if (mode == "استيراد")
        {
            CatalogTweaks = CatalogTweaks.ToList();
            // The bulk import adds one active tweak with a full-GUID key, built from the current
            // editor fields.
            CatalogTweaks.Add(new AdminTweakDto($"bulk.{Guid.NewGuid():N}", EditorTitle, EditorDescription, EditorCategory, "نسخة5", true));
        }
        else
        {
            // This branch handles "أفضل", "ترتيب" and any unrecognised mode. It sorts active
            // tweaks first, then by name.
            CatalogTweaks = CatalogTweaks.OrderByDescending(x => x.IsActive).ThenBy(x => x.Name).ToList();
        }

        RebuildCatalogManager();
        RebuildOverview();
        return Task.CompletedTask;
    }
    [RelayCommand]
    private async Task RestoreSnapshotAsync(ConfigSnapshotDto? snap)
    {
        if (snap is null) return;
        // Settings and snapshots are reloaded and the audit entry is written only when the restore
        // succeeds.
        if (await AdminClient.RestoreSettingsSnapshotAsync(snap.Id))
        {
            AdminSettings = await AdminClient.GetSettingsAsync();
            SettingsSnapshots = await AdminClient.GetSettingsSnapshotsAsync();
            RebuildSettingsCatalog();
            Audit("استرجاع نسخة", snap.SettingKey, "تنبيه");
        }
    }

    [RelayCommand]
    private Task LoadSettingSnapshotsAsync(AdminSettingDto? setting)
    {
        // A null setting keeps the previously selected key and just reloads its snapshots.
        if (setting is not null) SelectedSnapshotKey = setting.Key;
        return LoadSnapshotsForSelectedKeyAsync();
    }

    [RelayCommand]
    private void ToggleAdminHelp() => ShowAdminHelp = !ShowAdminHelp;
}
