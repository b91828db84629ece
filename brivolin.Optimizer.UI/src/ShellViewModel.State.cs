/*
 * Holds the shell view model's state: private fields plus [ObservableProperty] fields, from which
 * the CommunityToolkit.Mvvm source generator makes public properties (crosshairSize becomes
 * CrosshairSize) that raise PropertyChanged for WPF bindings. It also holds the constructor that
 * wires everything up. The constructor stores the injected services and reads saved motion, RAM
 * and sign-in preferences from FreeSlotStore. It then builds DispatcherTimers for live telemetry,
 * central sync, entitlements, resend, admin-log polling, search debouncing and RAM cleaning, and
 * subscribes to the API client's SessionExpired event. Of these timers it starts only the
 * automatic RAM timer, and only when auto-clean is on. Field initializers run before the
 * constructor body, so every default declared here is already in place when the constructor
 * overwrites some of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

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
    /// Crosshair state that is not bound directly: the working settings object, the user's saved
    /// custom records and a pending source string. Each starts as a freshly constructed instance or
    /// an empty string.
    /// </summary>
    CrosshairSettings _crosshairSettings = new();
    List<CustomCrosshairRecord> _customCrosshairs = new();
    string _pendingCustomSource = "";

    /// <summary>
    /// Starts as the shared empty array, so a binding sees an empty list, never null, before a real
    /// list is assigned.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<CrosshairCard> crosshairLibrary = Array.Empty<CrosshairCard>();

    /// <summary>
    /// Kept apart from CrosshairLibrary, so the user's own cards and the library cards are replaced
    /// independently.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<CrosshairCard> customCrosshairCards = Array.Empty<CrosshairCard>();

    [ObservableProperty]
    IReadOnlyList<OverlayMonitor> crosshairMonitors = Array.Empty<OverlayMonitor>();

    /// <summary>
    /// Name offered for a new custom crosshair until the user types one.
    /// </summary>
    [ObservableProperty]
    string customCrosshairName = "My Crosshair";

    [ObservableProperty]
    string crosshairStatus = "Overlay is a click-through Windows window. Visibility in exclusive fullscreen depends on the game.";

    /// <summary>
    /// Fixed starting text. Nothing in this declaration ties it to the number of cards actually in
    /// CrosshairLibrary.
    /// </summary>
    [ObservableProperty]
    string crosshairLibraryStatus = "2 Free · 28 Premium";

    /// <summary>
    /// The hotkey starts enabled, with F8 as its default key.
    /// </summary>
    [ObservableProperty]
    bool crosshairHotkeyEnabled = true;

    [ObservableProperty]
    string crosshairPremiumName = "";

    /// <summary>
    /// Geometry defaults: size 50, opacity 100, thickness 2, gap 4, arm length 12, outline 1, dot
    /// 4. Each is an independent int, and nothing in these declarations limits its range.
    /// </summary>
    [ObservableProperty]
    int crosshairSize = 50;

    [ObservableProperty]
    int crosshairOpacity = 100;

    [ObservableProperty]
    int crosshairThickness = 2;

    [ObservableProperty]
    int crosshairGap = 4;

    [ObservableProperty]
    int crosshairLength = 12;

    [ObservableProperty]
    int crosshairOutlineThickness = 1;

    [ObservableProperty]
    int crosshairDotSize = 4;

    /// <summary>
    /// The RGB defaults 59, 130, 246 are the same colour as the hex default "#3B82F6" below (0x3B,
    /// 0x82, 0xF6). The two forms are separate properties, so nothing in these declarations keeps
    /// them in step.
    /// </summary>
    [ObservableProperty]
    int crosshairRed = 59;

    [ObservableProperty]
    int crosshairGreen = 130;

    [ObservableProperty]
    int crosshairBlue = 246;

    [ObservableProperty]
    bool crosshairCenterDot = true;

    /// <summary>
    /// Colour as a "#RRGGBB" string, alongside the separate red, green and blue integers above.
    /// </summary>
    [ObservableProperty]
    string crosshairColorHex = "#3B82F6";

    [ObservableProperty]
    string crosshairHotkey = "F8";

    /// <summary>
    /// Admin editing form for crosshairs: the item list, name, category (default "Classic"),
    /// enabled flag and a status line.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<AdminCrosshairItem> adminCrosshairs = Array.Empty<AdminCrosshairItem>();

    [ObservableProperty]
    string adminCrosshairName = "";

    [ObservableProperty]
    string adminCrosshairCategory = "Classic";

    [ObservableProperty]
    bool adminCrosshairEnabled = true;

    [ObservableProperty]
    string adminCrosshairStatus = "";

    string _checkoutOrderId = "";

    /// <summary>
    /// Rolling CPU and GPU samples, oldest first, since a Queue dequeues in insertion order.
    /// Changing a queue raises no notification; the UI sees new samples only when a new list is
    /// assigned to CpuSpark or GpuSpark.
    /// </summary>
    readonly Queue<double> _cpuSpark = new();
    readonly Queue<double> _gpuSpark = new();
    /// <summary>
    /// Initial and maximum count of 1, so only one caller holds it at a time; a second caller waits
    /// until the first releases it, which serialises config applies.
    /// </summary>
    readonly SemaphoreSlim _configApply = new(1, 1);
    IReadOnlyList<OptimizationDetectionResult> _detections = Array.Empty<OptimizationDetectionResult>();
    /// <summary>
    /// Keys compare case-insensitively, so "Title" and "title" are the same entry. The field is not
    /// readonly, so the whole dictionary can be replaced.
    /// </summary>
    Dictionary<string, string> _uiCopy = new(StringComparer.OrdinalIgnoreCase);
    string _pendingAdminSection = "";
    /// <summary>
    /// Readonly reference with mutable contents; keys compare case-insensitively, the same as
    /// _uiCopy.
    /// </summary>
    readonly Dictionary<string, string> _settingOriginals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loaded from FreeSlotStore once, when the instance is created, because field initializers run
    /// before the constructor body.
    /// </summary>
    readonly HashSet<string> _favorites = FreeSlotStore.LoadFavorites();
    /// <summary>
    /// A HashSet keeps each Guid once; Add on an id already present returns false and changes
    /// nothing.
    /// </summary>
    readonly HashSet<Guid> _seenLogIds = new();
    /// <summary>
    /// Uses the default ordinal comparer, so unlike the two dictionaries above, page names here are
    /// case-sensitive.
    /// </summary>
    readonly HashSet<string> _warmPages = new();
    /// <summary>
    /// Defaults to "Dashboard", the same value as CurrentPage. _confirmKind below starts at "ok",
    /// like ToastKind.
    /// </summary>
    string _navTarget = "Dashboard";
    string _confirmKind = "ok";

    /// <summary>
    /// The constructor sets this again to the same "Dashboard" value.
    /// </summary>
    [ObservableProperty]
    string currentPage = "Dashboard";

    [ObservableProperty]
    string status = "Ready";

    [ObservableProperty]
    string maintenanceMessage = string.Empty;

    [ObservableProperty]
    string accountLabel = "Account";

    [ObservableProperty]
    string announcementText = string.Empty;

    [ObservableProperty]
    string offerPriceLabel = string.Empty;

    /// <summary>
    /// Starts as a default-constructed configuration rather than null, so reads of its members are
    /// valid before any remote config arrives.
    /// </summary>
    [ObservableProperty]
    RemoteAppConfiguration configuration = new();

    [ObservableProperty]
    string fortniteStatus = "Checking…";

    [ObservableProperty]
    string gamingModeStatus = "Disabled";

    [ObservableProperty]
    string lastOptimization = "None";

    [ObservableProperty]
    string warnings = string.Empty;

    [ObservableProperty]
    string selectedProfile = "Balanced";

    /// <summary>
    /// Like the lists below, this starts empty and is meant to be replaced whole. Assigning a new
    /// list raises PropertyChanged; mutating a list in place would not.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<OptimizerRow> optimizers = Array.Empty<OptimizerRow>();

    /// <summary>
    /// These type names are fully qualified, which keeps them unambiguous whatever namespaces the
    /// using directives above import.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<brivolin.Optimizer.Windows.ProcessInfo> processes = Array.Empty<brivolin.Optimizer.Windows.ProcessInfo>();

    [ObservableProperty]
    IReadOnlyList<brivolin.Optimizer.Windows.ServiceInfo> services = Array.Empty<brivolin.Optimizer.Windows.ServiceInfo>();

    [ObservableProperty]
    IReadOnlyList<brivolin.Optimizer.Windows.StartupEntry> startup = Array.Empty<brivolin.Optimizer.Windows.StartupEntry>();

    [ObservableProperty]
    IReadOnlyList<brivolin.Optimizer.Core.BackupRecord> backups = Array.Empty<brivolin.Optimizer.Core.BackupRecord>();

    [ObservableProperty]
    IReadOnlyList<brivolin.Optimizer.Core.OptimizationHistoryEntry> history = Array.Empty<brivolin.Optimizer.Core.OptimizationHistoryEntry>();

    [ObservableProperty]
    IReadOnlyList<brivolin.Optimizer.Windows.NetworkAdapterInfo> adapters = Array.Empty<brivolin.Optimizer.Windows.NetworkAdapterInfo>();

    [ObservableProperty]
    string latencyReport = string.Empty;

    [ObservableProperty]
    string diagnosticsReport = string.Empty;

    [ObservableProperty]
    string logsText = string.Empty;

    /// <summary>
    /// Sign-in form field. The constructor pre-fills it with a remembered address, if one is saved.
    /// </summary>
    [ObservableProperty]
    string email = string.Empty;

    /// <summary>The signed-in account's e-mail (session, then account snapshot); Email is the sign-in form's.</summary>
    [ObservableProperty]
    string accountEmail = string.Empty;

    [ObservableProperty]
    string password = string.Empty;

    [ObservableProperty]
    string displayName = string.Empty;

    /// <summary>
    /// Admin login form. The user name is pre-filled, and the password starts empty.
    /// </summary>
    [ObservableProperty]
    string adminUser = "siteadmin";

    [ObservableProperty]
    string adminPassword = string.Empty;

    [ObservableProperty]
    string adminStatus = "Admin authentication is performed by the backend over HTTPS.";

    [ObservableProperty]
    string adminLoginButtonLabel = "Login";

    /// <summary>
    /// Remembering the admin session is on by default.
    /// </summary>
    [ObservableProperty]
    bool adminRememberSession = true;

    /// <summary>
    /// The default "Overview" is the first entry of AdminNavItems.
    /// </summary>
    [ObservableProperty]
    string adminSection = "Overview";

    [ObservableProperty]
    AdminOverviewDto adminMetrics = new();

    [ObservableProperty]
    IReadOnlyList<AdminLogRow> adminLogs = Array.Empty<AdminLogRow>();

    /// <summary>
    /// Log filters start unfiltered: empty query; "All" levels, categories and actors; newest
    /// first.
    /// </summary>
    [ObservableProperty]
    string adminLogQuery = string.Empty;

    [ObservableProperty]
    string adminLogLevel = "All";

    [ObservableProperty]
    string adminLogSort = "Newest";

    [ObservableProperty]
    string adminLogCategory = "All";

    [ObservableProperty]
    string adminLogActor = "All";

    [ObservableProperty]
    string adminSubFilter = "All";

    [ObservableProperty]
    IReadOnlyList<AdminPaymentRow> adminPayments = Array.Empty<AdminPaymentRow>();

    /// <summary>
    /// Mode of the admin drawer, starting on "user".
    /// </summary>
    [ObservableProperty]
    string adminDrawerMode = "user";

    /// <summary>
    /// Text for the shared confirm dialog; the primary button reads "Confirm" until a caller sets
    /// another label.
    /// </summary>
    [ObservableProperty]
    string confirmTitle = string.Empty;

    [ObservableProperty]
    string confirmBody = string.Empty;

    [ObservableProperty]
    string confirmPrimary = "Confirm";

    /// <summary>
    /// Mail defaults: host smtp.gmail.com, port 587 (the standard SMTP submission port) with SSL
    /// on, and provider "SMTP".
    /// </summary>
    [ObservableProperty]
    string mailHost = "smtp.gmail.com";

    [ObservableProperty]
    int mailPort = 587;

    [ObservableProperty]
    string mailFrom = string.Empty;

    [ObservableProperty]
    bool mailSsl = true;

    [ObservableProperty]
    string mailProvider = "SMTP";

    [ObservableProperty]
    string mailPhase = string.Empty;

    /// <summary>
    /// Two separate lists, AdminUsers and AdminUserView. Assigning one leaves the other unchanged.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<AdminUserRow> adminUsers = Array.Empty<AdminUserRow>();

    [ObservableProperty]
    IReadOnlyList<AdminUserRow> adminUserView = Array.Empty<AdminUserRow>();

    /// <summary>
    /// User list controls start with an empty query, filter "All" and sort "Newest".
    /// </summary>
    [ObservableProperty]
    string adminUserQuery = string.Empty;

    [ObservableProperty]
    string adminUserFilter = "All";

    [ObservableProperty]
    string adminUserSort = "Newest";

    /// <summary>Текущая страница списка пользователей.</summary>
    [ObservableProperty]
    int adminUserPage = 1;

    /// <summary>Текст пагинации «стр. {n} из {max}».</summary>
    [ObservableProperty]
    string adminUserPageLabel = "";

    /// <summary>Срок granted-подписки в днях.</summary>
    [ObservableProperty]
    int adminGrantDays = 30;

    /// <summary>Причина granted-подписки в открытом диалоге.</summary>
    [ObservableProperty]
    string adminGrantReason = "";

    /// <summary>Роль в открытом диалоге правки.</summary>
    [ObservableProperty]
    string adminRoleInput = "User";

    /// <summary>
    /// Admin subscription list, starting empty.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<AdminSubRow> adminSubs = Array.Empty<AdminSubRow>();

    [ObservableProperty]
    IReadOnlyList<OfferDto> adminOffers = Array.Empty<OfferDto>();

    /// <summary>
    /// SelectedOffer and CurrentOffer start as two distinct OfferDto instances, not one shared
    /// object.
    /// </summary>
    [ObservableProperty]
    OfferDto selectedOffer = new();

    [ObservableProperty]
    OfferDto currentOffer = new();

    [ObservableProperty]
    IReadOnlyList<EmailTemplateDto> emailTemplates = Array.Empty<EmailTemplateDto>();

    /// <summary>Заголовок открытого диалога.</summary>
    [ObservableProperty]
    string adminDrawerTitle = "Details";

    [ObservableProperty]
    string adminEmptyState = string.Empty;

    [ObservableProperty]
    string adminOverview = string.Empty;

    [ObservableProperty]
    string dashboardCaption = "GAMING COMMAND CENTER";

    [ObservableProperty]
    string commandQuery = string.Empty;

    /// <summary>
    /// Hits for the command search box, replaced whole on each search.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<AdminSearchHit> commandHits = Array.Empty<AdminSearchHit>();

    [ObservableProperty]
    IReadOnlyList<AdminHealthCheck> adminHealth = Array.Empty<AdminHealthCheck>();

    [ObservableProperty]
    IReadOnlyList<AdminSettingDto> adminSettings = Array.Empty<AdminSettingDto>();

    /// <summary>
    /// The default "GENERAL" is the first entry of SettingGroups and is spelled exactly the same.
    /// </summary>
    [ObservableProperty]
    string adminSettingsGroup = "GENERAL";

    [ObservableProperty]
    string adminSaveState = string.Empty;

    [ObservableProperty]
    IReadOnlyList<AdminContentDto> adminContent = Array.Empty<AdminContentDto>();

    [ObservableProperty]
    IReadOnlyList<AdminFlagDto> adminFlags = Array.Empty<AdminFlagDto>();

    /// <summary>
    /// Display lists kept apart from AdminFlags and AdminContent, so each pair is assigned
    /// independently.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<AdminFlagDto> displayAdminFlags = Array.Empty<AdminFlagDto>();

    [ObservableProperty]
    IReadOnlyList<AdminContentDto> displayAdminContent = Array.Empty<AdminContentDto>();

    [ObservableProperty]
    IReadOnlyList<Announcement> adminAnnouncements = Array.Empty<Announcement>();

    [ObservableProperty]
    Announcement selectedAnnouncement = new();

    [ObservableProperty]
    IReadOnlyList<AdminNoticeDto> adminNotices = Array.Empty<AdminNoticeDto>();

    /// <summary>
    /// A new notice draft starts as type "INFO" for audience "Everyone".
    /// </summary>
    [ObservableProperty]
    AdminNoticeDto draftNotice = new() { Type = "INFO", Audience = "Everyone" };

    [ObservableProperty]
    IReadOnlyList<AdminCatalogTweak> adminCatalog = Array.Empty<AdminCatalogTweak>();

    [ObservableProperty]
    IReadOnlyList<AdminNoteDto> adminUserNotes = Array.Empty<AdminNoteDto>();

    [ObservableProperty]
    string newAdminNote = string.Empty;

    [ObservableProperty]
    string emailPreview = string.Empty;

    /// <summary>
    /// Branding and version text defaults; the version and build strings start identical.
    /// </summary>
    [ObservableProperty]
    string brandApplicationName = "brivolin Optimizer";

    [ObservableProperty]
    string productVersion = "1.2.1";

    [ObservableProperty]
    string productBuild = "1.2.1";

    /// <summary>
    /// Starts empty; no API address is set in these declarations.
    /// </summary>
    [ObservableProperty]
    string apiBaseUrl = "";

    [ObservableProperty]
    string maintenanceTitle = "Scheduled maintenance";

    [ObservableProperty]
    string updateTitle = "Update available";

    [ObservableProperty]
    string updateBody = "A newer brivolin Optimizer build is available.";

    [ObservableProperty]
    string updateProgressText = string.Empty;

    [ObservableProperty]
    string updateStatus = string.Empty;

    /// <summary>
    /// Settings group names in upper case, in display order.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<string> settingGroups = new[] { "GENERAL", "BRANDING", "UI / UX", "ANIMATIONS", "FEATURES", "GAMING", "DISPLAY & NVIDIA", "OPTIMIZER", "SUBSCRIPTIONS", "OFFERS", "EMAIL", "PAYMENTS", "SECURITY", "NOTIFICATIONS", "MAINTENANCE", "LOGGING", "SYSTEM" };

    [ObservableProperty]
    bool logoVisible = true;

    [ObservableProperty]
    bool logoAnimate = true;

    [ObservableProperty]
    string adminHelpText = "System status is live from the API. Quick Actions open the workspace that owns that job.";

    [ObservableProperty]
    string adminSettingsHint = string.Empty;

    [ObservableProperty]
    IReadOnlyList<AdminCategoryDto> adminCategories = Array.Empty<AdminCategoryDto>();

    [ObservableProperty]
    string newCategoryKey = string.Empty;

    [ObservableProperty]
    string newCategoryName = string.Empty;

    [ObservableProperty]
    IReadOnlyList<AdminFreePoolRow> adminFreePool = Array.Empty<AdminFreePoolRow>();

    /// <summary>
    /// Config snapshots listed in the admin area, starting empty.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<ConfigSnapshotDto> adminSnapshots = Array.Empty<ConfigSnapshotDto>();

    /// <summary>
    /// Marketing and lead copy for the optimizer, gaming and premium pages, shown as plain bound
    /// strings.
    /// </summary>
    [ObservableProperty]
    string optimizerLibraryLead = "Every apply is a real system operation with backup and rollback.";

    [ObservableProperty]
    string gamingSessionLead = "Session changes are recorded so you can restore them.";

    [ObservableProperty]
    string premiumHeadline = "UNLOCK THE FULL brivolin EXPERIENCE";

    [ObservableProperty]
    string premiumSubtitle = "Unlock the complete optimization library, advanced gaming tools, premium profiles and additional features.";

    [ObservableProperty]
    string premiumBenefit1 = "Full optimization library with backup and rollback.";

    [ObservableProperty]
    string premiumBenefit2 = "Advanced gaming profiles for Fortnite and system passes.";

    [ObservableProperty]
    string premiumBenefit3 = "Server-verified billing. No client-side Premium unlock.";

    [ObservableProperty]
    string premiumTrust = "Payments are verified by PayPal on the server. Secrets never ship in the EXE.";

    [ObservableProperty]
    string premiumFaq = "Cancel anytime from Account. Access lasts until the period ends.";

    /// <summary>
    /// UI feature toggles, all on by default.
    /// </summary>
    [ObservableProperty]
    bool showCommandHint = true;

    [ObservableProperty]
    bool adminTooltips = true;

    [ObservableProperty]
    bool showOfferBadge = true;

    [ObservableProperty]
    bool showFortniteSection = true;

    [ObservableProperty]
    bool showDisplaySection = true;

    [ObservableProperty]
    string adminUsersText = string.Empty;

    [ObservableProperty]
    string adminAuditText = string.Empty;

    /// <summary>
    /// Admin password-change form: current, new and confirm fields plus a status line.
    /// </summary>
    [ObservableProperty]
    string currentAdminPassword = string.Empty;

    [ObservableProperty]
    string newAdminPassword = string.Empty;

    [ObservableProperty]
    string confirmAdminPassword = string.Empty;

    [ObservableProperty]
    string adminPasswordChangeStatus = string.Empty;

    /// <summary>
    /// Starts as a default UpdateInfo, not null.
    /// </summary>
    [ObservableProperty]
    UpdateInfo update = new();

    [ObservableProperty]
    string detailText = "Select an optimizer to view detection details.";

    /// <summary>
    /// PayPal settings object, plus a separate string input for the secret, so typing a secret does
    /// not change the settings object itself.
    /// </summary>
    [ObservableProperty]
    PayPalAdminSettings payPal = new();

    [ObservableProperty]
    string payPalSecretInput = string.Empty;

    [ObservableProperty]
    string payPalStatus = "PayPal credentials stay on the server. The desktop client never sends a PayPal secret to PayPal.";

    [ObservableProperty]
    string mailUsername = string.Empty;

    [ObservableProperty]
    string mailPasswordInput = string.Empty;

    /// <summary>
    /// Mail account form fields and status text for the mail setup screen.
    /// </summary>
    [ObservableProperty]
    string mailStatus = "Connect Gmail API with the Google client to send and read verification codes.";

    [ObservableProperty]
    IReadOnlyList<BillingPlanDto> adminPlans = Array.Empty<BillingPlanDto>();

    /// <summary>
    /// Defaults for a new plan: USD, billed every 1 MONTH, "Pro" entitlement, enabled.
    /// </summary>
    [ObservableProperty]
    BillingPlanDto selectedAdminPlan = new() { Currency = "USD", BillingInterval = "MONTH", IntervalCount = 1, EntitlementLevel = "Pro", Enabled = true };

    [ObservableProperty]
    IReadOnlyList<BillingPlanDto> publicPlans = Array.Empty<BillingPlanDto>();

    /// <summary>
    /// Starts as a default UserSubscriptionDto, not null.
    /// </summary>
    [ObservableProperty]
    UserSubscriptionDto mySubscription = new();

    /// <summary>
    /// Optimizer browser defaults: category "Performance", filter "All", sort "Recommended", grid
    /// view. "Performance" and "All" both appear in TweakCategories.
    /// </summary>
    [ObservableProperty]
    string optimizerCategory = "Performance";

    [ObservableProperty]
    string tweakQuery = string.Empty;

    [ObservableProperty]
    string tweakFilter = "All";

    [ObservableProperty]
    string tweakSort = "Recommended";

    [ObservableProperty]
    string viewMode = "Grid";

    /// <summary>
    /// The displayed list and the per-page card lists are separate properties, each assigned on its
    /// own.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<OptimizerRow> displayedOptimizers = Array.Empty<OptimizerRow>();

    [ObservableProperty]
    IReadOnlyList<OptimizerRow> optimizerPageCards = Array.Empty<OptimizerRow>();

    [ObservableProperty]
    IReadOnlyList<OptimizerRow> fortnitePageCards = Array.Empty<OptimizerRow>();

    [ObservableProperty]
    IReadOnlyList<OptimizerRow> tweakPageCards = Array.Empty<OptimizerRow>();

    [ObservableProperty]
    IReadOnlyList<OptimizerRow> performancePageCards = Array.Empty<OptimizerRow>();

    [ObservableProperty]
    IReadOnlyList<OptimizerRow> privacyPageCards = Array.Empty<OptimizerRow>();

    [ObservableProperty]
    IReadOnlyList<OptimizerRow> secondaryOptimizers = Array.Empty<OptimizerRow>();

    /// <summary>
    /// A get-only ObservableCollection: the instance itself never changes, and the UI follows Add
    /// and Remove through CollectionChanged. The IReadOnlyList properties, by contrast, are
    /// replaced whole.
    /// </summary>
    public ObservableCollection<ApplyOperationItem> ApplyOperations { get; } = new();

    /// <summary>
    /// RAM cleaning state. RamCanRun starts true, and before/after readings show "—" until a
    /// snapshot fills them.
    /// </summary>
    [ObservableProperty]
    string ramStatus = "Ready";

    [ObservableProperty]
    string ramButtonLabel = "Clean RAM";

    [ObservableProperty]
    bool ramCanRun = true;

    [ObservableProperty]
    string ramBeforeUsed = "—";

    [ObservableProperty]
    string ramBeforeAvailable = "—";

    [ObservableProperty]
    string ramAfterUsed = "—";

    [ObservableProperty]
    string ramAfterAvailable = "—";

    [ObservableProperty]
    string ramResult = string.Empty;

    [ObservableProperty]
    string ramNote = "Uses Windows memory-manager APIs (GlobalMemoryStatusEx, SetSystemFileCacheSize, EmptyWorkingSet). This is not .NET garbage collection.";

    [ObservableProperty]
    string ramTooltip = "Refreshes available system memory without closing applications.";

    /// <summary>
    /// Phase and action label both start as "OPTIMIZE NOW".
    /// </summary>
    [ObservableProperty]
    string applyPhase = "OPTIMIZE NOW";

    [ObservableProperty]
    string applyActionLabel = "OPTIMIZE NOW";

    [ObservableProperty]
    string applyDetailText = string.Empty;

    [ObservableProperty]
    string applyStatusLine = string.Empty;

    [ObservableProperty]
    IReadOnlyList<ApplyStageItem> applyStages = Array.Empty<ApplyStageItem>();

    /// <summary>
    /// Toast text, kind ("ok") and icon name, starting with no text.
    /// </summary>
    [ObservableProperty]
    string toastText = string.Empty;

    [ObservableProperty]
    string toastKind = "ok";

    [ObservableProperty]
    string toastIcon = "Spark";

    [ObservableProperty]
    string optimizerEmptyTitle = "No modules in this view";

    [ObservableProperty]
    string optimizerEmptyBody = "Try another category or clear the search.";

    /// <summary>
    /// Plan badge text, starting as "FREE".
    /// </summary>
    [ObservableProperty]
    string premiumLabel = "FREE";

    [ObservableProperty]
    bool ambientMotionEnabled = true;

    [ObservableProperty]
    string pageSubtitle = "Command center";

    [ObservableProperty]
    string pageTitle = "Dashboard";

    [ObservableProperty]
    string pageLead = "See system, optimization, and account status.";

    [ObservableProperty]
    string pageDescription = "Welcome. This is the control center for brivolin Optimizer.";

    [ObservableProperty]
    string onboardingTitle = "Welcome to brivolin Optimizer";

    [ObservableProperty]
    string onboardingBody = "A short setup so you know where to start. You can skip anytime.";

    [ObservableProperty]
    string onboardingPrimary = "Continue";

    [ObservableProperty]
    string recommendedHeadline = "Recommended for you";

    [ObservableProperty]
    string recommendedEmpty = "Your system is already optimized.";

    [ObservableProperty]
    string applyPreviewText = "";

    [ObservableProperty]
    string fortniteInstalledLabel = "Checking";

    [ObservableProperty]
    string fortniteRunningLabel = "Checking";

    [ObservableProperty]
    string fortniteOptLabel = "Not optimized yet";

    /// <summary>
    /// Starts from PageCatalog.Help, read when the instance is created.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<HelpTopic> helpTopics = PageCatalog.Help;

    [ObservableProperty]
    string systemStatusLine = "SYSTEM READY";

    [ObservableProperty]
    string scoreCaption = "OPTIMIZED";

    /// <summary>
    /// True from the start, so the dashboard opens in its loading state.
    /// </summary>
    [ObservableProperty]
    bool dashboardLoading = true;

    [ObservableProperty]
    LiveTelemetry live = new();

    [ObservableProperty]
    IReadOnlyList<double> cpuSpark = Array.Empty<double>();

    [ObservableProperty]
    IReadOnlyList<double> gpuSpark = Array.Empty<double>();

    [ObservableProperty]
    string heroTitle = "Preparing command center";

    [ObservableProperty]
    string heroSubtitle = "Reading local system and optimizer state.";

    /// <summary>
    /// Network readouts show "Unavailable" until a measurement replaces them.
    /// </summary>
    [ObservableProperty]
    string pingText = "Unavailable";

    [ObservableProperty]
    string packetLossText = "Unavailable";

    [ObservableProperty]
    string networkStability = "Unavailable";

    [ObservableProperty]
    string lastPingNote = "ICMP to 1.1.1.1 is diagnostic only — not a game-server ping.";

    [ObservableProperty]
    IReadOnlyList<ActivityItem> activity = Array.Empty<ActivityItem>();

    [ObservableProperty]
    IReadOnlyList<HealthItem> healthItems = Array.Empty<HealthItem>();

    [ObservableProperty]
    IReadOnlyList<RecommendItem> recommendations = Array.Empty<RecommendItem>();

    /// <summary>
    /// Gaming profile card text; every hardware line starts as "Unavailable".
    /// </summary>
    [ObservableProperty]
    string profileName = "Competitive Performance";

    [ObservableProperty]
    string profileGame = "Fortnite";

    [ObservableProperty]
    string profileStatus = "READY";

    [ObservableProperty]
    string profileCpu = "Unavailable";

    [ObservableProperty]
    string profileGpu = "Unavailable";

    [ObservableProperty]
    string profileInput = "Unavailable";

    [ObservableProperty]
    string profileNet = "Unavailable";

    [ObservableProperty]
    string profileBg = "Unavailable";

    /// <summary>
    /// Premium card copy for a free-plan account.
    /// </summary>
    [ObservableProperty]
    string premiumCardTitle = "FREE PLAN";

    [ObservableProperty]
    string premiumCardBody = "10 selected optimizations available";

    [ObservableProperty]
    string premiumCardAction = "UPGRADE TO PREMIUM";

    [ObservableProperty]
    string applyProgressLabel = string.Empty;

    [ObservableProperty]
    string cpuHover = string.Empty;

    [ObservableProperty]
    string gpuHover = string.Empty;

    /// <summary>
    /// Starting auth state is signed out: Login pane, "LoggedOut" machine state and the auth shell
    /// visible.
    /// </summary>
    [ObservableProperty]
    string authPane = "Login";

    [ObservableProperty]
    string settingsSection = "Appearance";

    [ObservableProperty]
    bool rememberMe = true;

    [ObservableProperty]
    string authStatus = string.Empty;

    [ObservableProperty]
    string verifyCode = string.Empty;

    [ObservableProperty]
    string resetToken = string.Empty;

    [ObservableProperty]
    string newPassword = string.Empty;

    [ObservableProperty]
    string paymentPhase = "Checkout";

    [ObservableProperty]
    string paymentState = "";

    [ObservableProperty]
    string paymentHeadline = "";

    [ObservableProperty]
    string paymentDetail = "";

    [ObservableProperty]
    string paymentPlanLabel = "";

    [ObservableProperty]
    string paymentAmountLabel = "";

    [ObservableProperty]
    string paymentTransactionLabel = "";

    /// <summary>
    /// Sidebar width as a double, starting at 240.
    /// </summary>
    [ObservableProperty]
    double sidebarWidth = 240;

    /// <summary>
    /// The default "Medium" is one of MotionLevels; the constructor overwrites it with the saved
    /// FreeSlotStore value.
    /// </summary>
    [ObservableProperty]
    string motionIntensity = "Medium";

    [ObservableProperty]
    bool pageTransitionsEnabled = true;

    [ObservableProperty]
    bool textAnimationsEnabled = true;

    [ObservableProperty]
    bool cardAnimationsEnabled = true;

    [ObservableProperty]
    bool backgroundEffectsEnabled = true;

    [ObservableProperty]
    string accountStateLabel = "Signed out";

    [ObservableProperty]
    bool showAuthShell = true;

    [ObservableProperty]
    string authMachine = "LoggedOut";

    [ObservableProperty]
    string loginButtonLabel = "Sign in";

    [ObservableProperty]
    string emailHint = string.Empty;

    [ObservableProperty]
    string passwordHint = string.Empty;

    [ObservableProperty]
    string emailHintBrush = "#B7C6E4";

    [ObservableProperty]
    bool passwordEmpty = true;

    [ObservableProperty]
    bool passwordWatermarkVisible = true;

    /// <summary>
    /// Fixed option lists exposed as get-only properties; they are never reassigned.
    /// </summary>
    public IReadOnlyList<string> MotionLevels { get; } = new[] { "Low", "Medium", "High" };

    /// <summary>
    /// Placeholder variable names offered for email templates.
    /// </summary>
    public IReadOnlyList<string> EmailVariables { get; } = new[] { "user_name", "user_email", "verification_code", "reset_link", "plan_name", "expiration_date", "amount", "code", "token", "app_name" };

    /// <summary>
    /// Admin navigation entries; AdminSection defaults to the first one.
    /// </summary>
    public IReadOnlyList<string> AdminNavItems { get; } = new[] { "Overview", "Users", "Subscriptions", "Plans", "Payments", "Logs", "Offers", "Announcements", "Features", "Tweaks", "FreePool", "Email", "Settings", "Security" };

    public IReadOnlyList<string> SettingWorkspaceTabs { get; } = new[] { "Settings", "Features", "Content", "Announcements", "Notifications" };

    [ObservableProperty]
    string confirmPassword = string.Empty;

    [ObservableProperty]
    string sessionPhase = string.Empty;

    [ObservableProperty]
    string googleStatus = string.Empty;

    [ObservableProperty]
    string discordStatus = string.Empty;

    /// <summary>
    /// Linked-account and verification labels, starting unlinked and unverified.
    /// </summary>
    [ObservableProperty]
    string googleLinkStatus = "Not connected";

    [ObservableProperty]
    string discordLinkStatus = "Not connected";

    [ObservableProperty]
    string emailVerifyStatus = "Not verified";

    [ObservableProperty]
    string passwordStatus = "Not set";

    /// <summary>
    /// The resend control starts enabled, with its plain label.
    /// </summary>
    [ObservableProperty]
    string resendLabel = "Resend code";

    [ObservableProperty]
    bool resendEnabled = true;

    [ObservableProperty]
    string verifyState = "WAITING";

    [ObservableProperty]
    string authHeadline = "Welcome back";

    [ObservableProperty]
    string authSubtitle = "Sign in to continue to brivolin Optimizer.";

    [ObservableProperty]
    string changeEmail = string.Empty;

    [ObservableProperty]
    string authErrorTitle = string.Empty;

    [ObservableProperty]
    string logoMode = "Default";

    [ObservableProperty]
    string authErrorKind = string.Empty;

    [ObservableProperty]
    string authRetryLabel = "Retry";

    [ObservableProperty]
    string technicalDetails = string.Empty;

    [ObservableProperty]
    string passwordToggleLabel = "Show";

    [ObservableProperty]
    string confirmResetPassword = string.Empty;

    [ObservableProperty]
    string displayNameHint = string.Empty;

    [ObservableProperty]
    string accountStatusText = "ACTIVE";

    [ObservableProperty]
    IReadOnlyList<AccountSessionDto> accountSessions = Array.Empty<AccountSessionDto>();

    [ObservableProperty]
    string deletePassword = "";

    [ObservableProperty]
    string authStep = "Sign in";

    [ObservableProperty]
    bool googleCanUse = true;

    /// <summary>
    /// Name of the last auth operation, starting at "login".
    /// </summary>
    string _lastAuthOp = "login";

    /// <summary>
    /// Not readonly, so the whole set can be replaced. It uses the default case-sensitive comparer.
    /// </summary>
    HashSet<string> _freeSlots = new();

    public ShellViewModel(
        OptimizationEngine engine,
        HardwareService hardware,
        NetworkService network,
        AuthService auth,
        RemoteConfigClient configClient,
        UpdateClient updates,
        GamingModeService gaming,
        BackupService backups,
        OptimizationHistoryStore history,
        EntitlementService entitlements,
        TokenStore tokens,
        BrivolinApiClient api,
        BillingClient billing,
        DisplayGpuViewModel displayGpu,
        RamCacheService ram,
        RainbowSixService rainbow,
        DownloadManager downloads,
        SpeedTestService speedTest,
        SpeedTestHistoryStore speedHistory,
        WallpaperService wallpaper,
        CrosshairController crosshair)
    {
        // Keeps each injected service in a private field for use across the class; DisplayGpu is
        // the only one exposed as a property.
        _engine = engine;
        _hardware = hardware;
        _network = network;
        _auth = auth;
        _configClient = configClient;
        _updates = updates;
        _gaming = gaming;
        _backups = backups;
        _history = history;
        _entitlements = entitlements;
        _tokens = tokens;
        _api = api;
        _billing = billing;
        _ram = ram;
        _rainbow = rainbow;
        _downloads = downloads;
        _speedTest = speedTest;
        _speedHistory = speedHistory;
        _wallpaper = wallpaper;
        _crosshair = crosshair;
        DisplayGpu = displayGpu;
        // Page names compare exactly, so "Tweak" and "Tweaks" are two distinct pages.
        Pages = new[]
        {
            "Dashboard", "Optimizer", "Gaming", "Fortnite", "RainbowSix", "Tweak", "Windows",
            "Memory", "Network", "Hardware", "Display", "Startup", "Privacy", "Apps",
            "Launchers", "Background", "Crosshair", "Donation", "Profiles", "Services",
            "Tweaks", "Activity", "Settings", "Account", "Admin", "Premium", "Performance"
        };
        CurrentPage = "Dashboard";
        // Saved ambient and reduced-motion choices are read first, so the lite-mode check below
        // can override them.
        AmbientMotionEnabled = FreeSlotStore.AmbientEnabled();
        ReducedMotion = FreeSlotStore.ReducedMotion();
        // Runs before the motion settings are copied into properties below, so those copies come
        // after it.
        FreeSlotStore.LoadMotion();
        // In lite mode, reduced motion is forced and background effects are switched off whatever
        // was saved. Because BackgroundEffects is cleared before the copy below,
        // BackgroundEffectsEnabled also ends false. Otherwise the runtime flag follows the user's
        // choice.
        if (UiPerf.PreferLite)
        {
            ReducedMotion = true;
            FreeSlotStore.RuntimeReducedMotion = true;
            FreeSlotStore.BackgroundEffects = false;
        }
        else
        {
            FreeSlotStore.RuntimeReducedMotion = ReducedMotion;
        }

        // Copies the motion preferences from FreeSlotStore into bindable properties, overwriting
        // the field defaults.
        MotionIntensity = FreeSlotStore.MotionIntensity;
        PageTransitionsEnabled = FreeSlotStore.PageTransitions;
        TextAnimationsEnabled = FreeSlotStore.TextAnimations;
        CardAnimationsEnabled = FreeSlotStore.CardAnimations;
        BackgroundEffectsEnabled = FreeSlotStore.BackgroundEffects;
        // Only a non-blank remembered address replaces Email; otherwise the empty default stays.
        var remembered = FreeSlotStore.RememberedEmail();
        if (!string.IsNullOrWhiteSpace(remembered)) Email = remembered;

        // Telemetry refresh is every 8 s in lite mode and every 5 s otherwise. Like the other
        // timers here, it is created stopped.
        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(UiPerf.PreferLite ? 8 : 5) };
        _liveTimer.Tick += (_, _) => TickLiveAsync();

        // Central sync runs every 60 s; the entitlement check below runs every 90 s.
        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _syncTimer.Tick += (_, _) => SyncCentralAsync();

        _entitlementTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
        _entitlementTimer.Tick += (_, _) => SyncEntitlementAsync();

        // One-second tick that drives TickResend.
        _resendTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _resendTimer.Tick += (_, _) => TickResend();

        // Admin logs are polled every 8 s while this timer runs.
        _logTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _logTimer.Tick += (_, _) => PollAdminLogsAsync();

        // Debounce: the tick stops the timer before starting the search, so one elapsed 380 ms
        // interval gives one search instead of a search every 380 ms.
        _adminSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
        _adminSearchDebounce.Tick += (_, _) =>
        {
            _adminSearchDebounce.Stop();
            _ = SearchAdminUsersAsync();
        };

        // Same debounce pattern for the command box, with a shorter 280 ms interval.
        _commandSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        _commandSearchDebounce.Tick += (_, _) =>
        {
            _commandSearchDebounce.Stop();
            _ = SearchCommandsAsync();
        };

        // A one-second cooldown tick, plus an auto-clean timer whose interval comes from
        // RamCacheService.AutoInterval.
        _ramCooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _ramCooldownTimer.Tick += (_, _) => TickRamCooldown();
        _ramAutoTimer = new DispatcherTimer { Interval = RamCacheService.AutoInterval };
        _ramAutoTimer.Tick += (_, _) => AutoCleanRamTickAsync();
        // Writes the field directly, so this assignment raises no property-changed event. The auto
        // timer starts only when the saved setting is on.
        autoCleanRam = FreeSlotStore.AutoCleanRam;
        if (autoCleanRam) _ramAutoTimer.Start();
        // Fills the RAM readouts once at startup.
        RefreshRamSnapshot();

        Live = new LiveTelemetry();
        // Google and Discord buttons are usable only when their client is configured; otherwise a
        // status message explains why.
        GoogleConfigured = GooglePkceClient.IsConfigured;
        GoogleStatus = GoogleConfigured ? string.Empty : "Google sign-in is unavailable until GOOGLE_CLIENT_ID is configured.";
        GoogleCanUse = GoogleConfigured;
        DiscordConfigured = DiscordPkceClient.IsConfigured;
        DiscordStatus = DiscordConfigured ? string.Empty : "Discord sign-in is unavailable until DISCORD_CLIENT_ID is configured on the API.";
        DiscordCanUse = DiscordConfigured;
        PasswordToggleLabel = "Show";
        RefreshDonationPicks();
        // The event may be raised off the UI thread. If there is no Application dispatcher, or the
        // caller is already on it, the handler runs at once; otherwise it is queued with
        // BeginInvoke.
        _api.SessionExpired += () =>
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess()) HandleSessionExpired();
            else d.BeginInvoke(new Action(HandleSessionExpired));
        };
        ApplyOfferBannerFallback();
    }

    /// <summary>
    /// Speed test state starts idle, with "—" for the live counters.
    /// </summary>
    [ObservableProperty]
    string speedPhase = "Ready";

    [ObservableProperty]
    string speedStatus = "Measure your real-world internet connection performance.";

    [ObservableProperty]
    string speedButtonLabel = "Start Speed Test";

    [ObservableProperty]
    string speedCurrent = "—";

    [ObservableProperty]
    string speedAverage = "—";

    [ObservableProperty]
    string speedTransferred = "—";

    [ObservableProperty]
    string speedElapsed = "—";

    /// <summary>
    /// Result fields read "Not available" until a test fills them; packet loss says this test does
    /// not report it.
    /// </summary>
    [ObservableProperty]
    string speedDownload = "Not available";

    [ObservableProperty]
    string speedUpload = "Not available";

    [ObservableProperty]
    string speedPing = "Not available";

    [ObservableProperty]
    string speedPingRange = string.Empty;

    [ObservableProperty]
    string speedJitter = "Not available";

    [ObservableProperty]
    string speedLoss = "Not available with this test";

    [ObservableProperty]
    string speedDuration = "—";

    [ObservableProperty]
    string speedDataUsed = "—";

    [ObservableProperty]
    string speedServer = "Automatic";

    [ObservableProperty]
    string speedPublicIp = "Not available";

    [ObservableProperty]
    string speedAdapter = "Not available";

    [ObservableProperty]
    string speedLink = "Not available";

    [ObservableProperty]
    string speedWifi = "Not available";

    [ObservableProperty]
    string speedDownloadGrade = "—";

    [ObservableProperty]
    string speedUploadGrade = "—";

    [ObservableProperty]
    string speedLatencyGrade = "—";

    [ObservableProperty]
    string speedError = string.Empty;

    /// <summary>
    /// Past speed test rows, starting empty.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<SpeedTestHistoryRow> speedHistory = Array.Empty<SpeedTestHistoryRow>();

    /// <summary>
    /// Full scanned app list, kept private; DisplayedApps is the separate bound list.
    /// </summary>
    IReadOnlyList<InstalledAppRow> _allApps = Array.Empty<InstalledAppRow>();

    [ObservableProperty]
    IReadOnlyList<InstalledAppRow> displayedApps = Array.Empty<InstalledAppRow>();

    /// <summary>
    /// App list defaults, "All" and "Name", are entries of AppFilters and AppSorts.
    /// </summary>
    [ObservableProperty]
    string appQuery = string.Empty;

    [ObservableProperty]
    string appFilter = "All";

    [ObservableProperty]
    string appSort = "Name";

    [ObservableProperty]
    string appsStatus = "Scan installed applications when you need a fresh list.";

    /// <summary>
    /// Full launcher list, kept private; DisplayedLaunchers is what binds. The default filter
    /// "Featured" is the first LauncherFilters entry.
    /// </summary>
    IReadOnlyList<LauncherRow> _allLaunchers = Array.Empty<LauncherRow>();

    [ObservableProperty]
    IReadOnlyList<LauncherRow> displayedLaunchers = Array.Empty<LauncherRow>();

    [ObservableProperty]
    string launcherQuery = string.Empty;

    [ObservableProperty]
    string launcherFilter = "Featured";

    [ObservableProperty]
    string launchersStatus = "Official vendor installers only.";

    /// <summary>
    /// Rainbow Six settings held as one full list plus one list per section, each assigned
    /// separately.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowSettings = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowGraphics = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowDisplay = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowInput = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowPerformance = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowNetwork = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    IReadOnlyList<RainbowSixSetting> rainbowAdvanced = Array.Empty<RainbowSixSetting>();

    [ObservableProperty]
    string rainbowStatus = string.Empty;

    [ObservableProperty]
    string rainbowApplyLabel = "Apply Settings";

    /// <summary>
    /// Donation leaderboard and recent donations, starting empty.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<DonationLeaderDto> donationLeaders = Array.Empty<DonationLeaderDto>();

    [ObservableProperty]
    IReadOnlyList<DonationLeaderDto> donationRecent = Array.Empty<DonationLeaderDto>();

    /// <summary>
    /// Preset amounts in the account currency. DonationAmount defaults to 5, one of these presets.
    /// Holds the preset amounts as plain decimals, and DonationPresetPicks holds them as pick rows.
    /// The two are separate properties, so setting one never updates the other.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<decimal> donationPresets = new[] { 1m, 2m, 5m, 10m, 20m };

    [ObservableProperty]
    IReadOnlyList<DonationPresetPick> donationPresetPicks = Array.Empty<DonationPresetPick>();

    [ObservableProperty]
    decimal donationAmount = 5m;

    /// <summary>
    /// Free-text donation amount as a string, starting empty.
    /// </summary>
    [ObservableProperty]
    string donationCustom = string.Empty;

    [ObservableProperty]
    string donationStatus = string.Empty;

    /// <summary>
    /// Fixed category list; "All" comes first.
    /// </summary>
    public IReadOnlyList<string> TweakCategories { get; } = new[] { "All", "Performance", "Gaming", "Input", "Network", "Privacy", "Power", "UI", "Advanced" };

    public IReadOnlyList<string> AppFilters { get; } = new[] { "All", "Microsoft", "Third-party", "Games", "Utilities" };
    public IReadOnlyList<string> AppSorts { get; } = new[] { "Name", "Size", "Recently installed" };
    public IReadOnlyList<string> LauncherFilters { get; } = new[] { "Featured", "Gaming", "Utilities", "Other" };

    /// <summary>
    /// Source of the chosen wallpaper image, starting empty.
    /// </summary>
    string _wallpaperSource = string.Empty;

    /// <summary>
    /// Any change here also raises PropertyChanged for WallpaperCanRestore, so bindings on it are
    /// re-read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WallpaperCanRestore))]
    string wallpaperFileName = "No image selected";

    [ObservableProperty]
    string wallpaperStatus = "Choose an image, preview it, then Apply to Desktop.";

    /// <summary>
    /// Image fit mode, starting at "Fill".
    /// </summary>
    [ObservableProperty]
    string wallpaperFit = "Fill";

    /// <summary>
    /// Monitor choices start empty; WallpaperApplyAll defaults to every monitor.
    /// </summary>
    [ObservableProperty]
    IReadOnlyList<WallpaperMonitorChoice> wallpaperMonitors = Array.Empty<WallpaperMonitorChoice>();

    [ObservableProperty]
    bool wallpaperApplyAll = true;
}
