using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property with the field name in
    /// PascalCase that raises change notification, so bindings and code should use that property
    /// and not the field.
    /// </summary>
    [ObservableProperty] private bool adminDrawerOpen;
    [ObservableProperty] private string adminEmptyState = "SELECT A SECTION";
    [ObservableProperty] private string adminOverview = "Select an api view to inspect live backend state.";
    [ObservableProperty] private string dashboardCaption = "CORE 82R";
    [ObservableProperty] private bool commandPaletteOpen;
    [ObservableProperty] private string commandQuery = "";
    /// <summary>
    /// Lists start as empty arrays, not null, so bound item lists show nothing instead of failing
    /// before the first load.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AdminSearchHit> commandHits = Array.Empty<AdminSearchHit>();
    [ObservableProperty] private IReadOnlyList<AdminHealthCheck> adminHealth = Array.Empty<AdminHealthCheck>();
    [ObservableProperty] private IReadOnlyList<AdminSettingDto> adminSettings = Array.Empty<AdminSettingDto>();
    [ObservableProperty] private string adminSettingsGroup = "";
    /// <summary>
    /// Starts false, so no unsaved changes are reported before settings are edited.
    /// </summary>
    [ObservableProperty] private bool adminSettingsDirty;
    [ObservableProperty] private string adminSaveState = "READ ONLY";
    [ObservableProperty] private bool adminLeavePrompt;
    [ObservableProperty] private IReadOnlyList<AdminContentDto> adminContent = Array.Empty<AdminContentDto>();
    [ObservableProperty] private AdminContentDto? selectedAdminContent;
    [ObservableProperty] private IReadOnlyList<AdminFlagDto> adminFlags = Array.Empty<AdminFlagDto>();
    /// <summary>
    /// Display lists are separate properties from AdminFlags and AdminContent, so replacing the
    /// source list does not change what is shown until these are assigned.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AdminFlagDto> displayAdminFlags = Array.Empty<AdminFlagDto>();
    [ObservableProperty] private IReadOnlyList<AdminContentDto> displayAdminContent = Array.Empty<AdminContentDto>();
    [ObservableProperty] private IReadOnlyList<Announcement> adminAnnouncements = Array.Empty<Announcement>();
    [ObservableProperty] private Announcement selectedAnnouncement;
    [ObservableProperty] private IReadOnlyList<AdminNoticeDto> adminNotices = Array.Empty<AdminNoticeDto>();
    [ObservableProperty] private AdminNoticeDto draftNotice;
    [ObservableProperty] private IReadOnlyList<AdminCatalogTweak> adminCatalog = Array.Empty<AdminCatalogTweak>();
    [ObservableProperty] private AdminCatalogTweak? selectedCatalogTweak;
    [ObservableProperty] private IReadOnlyList<AdminNoteDto> adminUserNotes = Array.Empty<AdminNoteDto>();
    [ObservableProperty] private string newAdminNote = "";
    [ObservableProperty] private string emailPreview = "";
    [ObservableProperty] private bool adminTourOpen;
    /// <summary>
    /// Starts at zero, the first tour step.
    /// </summary>
    [ObservableProperty] private int adminTourStep;
    /// <summary>
    /// Shown until a different name is assigned.
    /// </summary>
    [ObservableProperty] private string brandApplicationName = "Core 82R";
    [ObservableProperty] private string productVersion = "1.0.0";
    [ObservableProperty] private string productBuild = "dev";
}
