/*
 * Maps a navigation page name to fixed display text and holds a fixed list of help topics. Resolve
 * first passes the incoming name through Canonical, which folds alias names onto one key. It then
 * picks a hard-coded entry by exact string match and builds it through Info. Both methods are
 * static and keep no state; the only stored data is the Help list, created once at type
 * initialization, so calls can come in any order. Any non-null name with no entry of its own still
 * yields a result through the default arm.
 */
using System.Collections.Generic;

namespace brivolin.Optimizer.Application;

/// <summary>
/// The keys matched in Resolve are canonical names. A new alias therefore needs a line in
/// Canonical, while a new page needs an arm in Resolve.
/// </summary>
public static class PageCatalog
{
    /// <summary>
    /// Returns the entry for a page name after canonicalizing it. Matching is exact and
    /// case-sensitive, so "dashboard" misses the "Dashboard" arm and lands in the default arm.
    /// Example: "TweaksFavorites" becomes "Optimizer" and returns the optimization library text,
    /// and "Support" becomes "Help" and returns the help center text.
    /// </summary>
    public static PageInfo Resolve(string page)
    {
        // Canonicalizing before the switch is what lets alias names reach a real arm. Switching on
        // the raw page would send every alias to the default arm.
        var id = Canonical(page);
        // The id passed to Info is not always the key that matched. "Profiles" and "Performance"
        // produce "Gaming", "Activity" produces "Account", "Services" produces "Windows", "Apps"
        // produces "App & Installer" and "RainbowSix" produces "Rainbow Six", so code comparing
        // the returned id with the requested page must allow for that. The default arm reuses the
        // canonical name as both Info's id and subtitle: "Foo" gives id "Foo", subtitle "Foo" and
        // the generic sidebar hint.
        return id switch
        {
            "Dashboard" => Info("Dashboard", "Command center", "Welcome. See system, optimization, gaming, Fortnite, account, and subscription status in one place.", "Review recommended actions, run a safe pass, or open Fortnite."),
            "Optimizer" => Info("Optimizer", "Optimization library", "Browse every supported module with status, risk, and restore. Use filters for recommended, applied, or favorites.", "Inspect an option, preview the change, apply it, or restore the previous state."),
            "Fortnite" => Info("Fortnite", "Fortnite optimization", "Optimize Windows and Fortnite-related settings for a smoother, more consistent experience. This page is for Fortnite — not a generic switch dump.", "Check install and running state, apply performance or input options, and restore previous changes."),
            "RainbowSix" => Info("Rainbow Six", "Rainbow Six Settings", "Premium Graphics and Windows settings for Rainbow Six Siege, including NVIDIA Reflex and Gameplay Quality from Display Options.", "Review current versus recommended values, then Apply. Close Siege first so the game does not overwrite GameSettings.ini."),
            "Gaming" => Info("Gaming", "Gaming", "Choose a game or open session tools. Fortnite and Rainbow Six Settings are Premium.", "Open Fortnite, Rainbow Six, or live session tools."),
            "Tweak" => Info("Tweak", "Windows tweaks", "Search and filter Windows performance, input, gaming, power, UI, privacy, services, network, and advanced options.", "Find a tweak, review current versus recommended state, then Apply or Restore."),
            "Windows" => Info("Tweak", "Windows tweaks", "Tools that adjust selected Windows settings that may affect gaming performance, responsiveness, or background activity.", "Apply performance, power, visual, or background passes and restore them later."),
            "Memory" => Info("Memory", "Memory tweaks", "Memory diagnostics and Clean RAM Cache. This is not garbage collection and is not an FPS claim.", "Review memory modules or run Clean RAM Cache."),
            "Apps" => Info("App & Installer", "Installed applications", "Scan programs registered with Windows. Uninstall uses the official uninstaller. System components stay protected.", "Search, sort, and uninstall third-party apps without deleting folders by hand."),
            "Launchers" => Info("Launchers", "Official installers", "Download Steam, Epic, Ubisoft Connect, EA app, Battle.net, and other official clients.", "Download from the vendor, then complete the installer. The app never claims Installed unless setup finishes."),
            "Background" => Info("Desktop Background", "Windows wallpaper", "Customize your Windows desktop background directly from brivolin. Apply changes the real wallpaper and keeps it after the app closes.", "Choose an image, preview it, pick a fit mode, then Apply to Desktop."),
            "Crosshair" => Info("Crosshair", "On-screen overlay", "Customize your in-game crosshair with a lightweight Windows overlay. The library has 2 Free presets and 28 Premium presets.", "Enable places a click-through overlay on the selected display. Premium items stay locked until the server confirms entitlement."),
            "Donation" => Info("Donation", "Support brivolin", "If brivolin helps you improve your gaming experience, you can support the project.", "Choose an amount in USD. Checkout uses PayPal on the server. Top Supporters loads from the website API."),
            "Startup" => Info("Startup", "Startup programs", "Manage applications that start with Windows. Disable never deletes the original entry.", "Review publisher and location, then enable or disable an item."),
            "Hardware" => Info("Hardware", "This PC", "View hardware and performance information collected from this computer.", "Check CPU, GPU, RAM, storage, adapters, and Windows version."),
            "Display" => Info("Display & GPU", "Monitor, color, and NVIDIA control", "Manage attached monitors, display color (when Windows/GPU APIs allow it), and supported NVIDIA settings. Unsupported controls stay disabled.", "Select a monitor, adjust supported color controls, or change refresh rate with a keep/revert safety dialog."),
            "Network" => Info("Network", "Internet and network", "Measure real download, upload, and latency, then review adapters. Diagnostic ping is not a game-server measurement.", "Run a speed test, inspect adapters, and open network modules from the library."),
            "Privacy" => Info("Privacy", "Privacy settings", "Review selected Windows privacy-related settings. Each option explains what it changes and how to restore it.", "Apply or restore telemetry and advertising-related modules."),
            "Account" => Info("Account", "Your account", "Profile, subscription, sessions, and security for the signed-in user.", "Review plan status, sign out other sessions, or open Premium."),
            "Settings" => Info("Settings", "Preferences", "Appearance, motion, performance, updates, and Admin access. Settings stay grouped so this page does not become a dump.", "Change theme motion, review updates, or open the Admin panel if you are staff."),
            "Help" => Info("Help", "Help center", "Short answers for first-time and advanced users. Open a topic, then return to the matching page.", "Learn what each section does and how apply/restore works."),
            "Premium" => Info("Premium", "Subscription", "Server-controlled offer and billing. The desktop never unlocks Premium by itself.", "Review the current offer and continue to PayPal checkout when you choose to."),
            "Admin" => Info("Admin", "Control center", "Staff workspace for users, plans, payments, offers, content, flags, and configuration. Changes save to the API and raise config revision for clients.", "Pick a section, edit, save, and confirm the revision on the dashboard."),
            "Profiles" => Info("Gaming", "Named profiles", "Named optimization intent (Safe, Balanced, Competitive). Profiles select modules — they are not skins.", "Choose a level, preview, then apply."),
            "Services" => Info("Windows", "Services", "Windows services related to background activity. Prefer the Windows page unless you need this list.", "Review service state without deleting anything."),
            "Activity" => Info("Account", "Activity", "Local apply and rollback history on this PC.", "See what changed and when."),
            "Performance" => Info("Gaming", "Live system load", "Readings come from this PC. They are not invented FPS claims.", "Watch CPU, GPU, and memory while you play."),
            _ => Info(id, id, "Open a section from the sidebar.", "Use Dashboard if you are not sure where to start.")
        };
    }

    /// <summary>
    /// Folds alias names onto the key Resolve switches on. The five Tweaks names go to "Optimizer",
    /// "Play" goes to "Gaming", "Windows" goes to "Tweak" and "Support" goes to "Help". Every other
    /// input is returned unchanged. Calling it twice gives the same result as calling it once,
    /// because each output it produces maps to itself.
    /// </summary>
    public static string Canonical(string page) => page switch
    {
        "Tweaks" or "TweaksAll" or "TweaksRecommended" or "TweaksApplied" or "TweaksFavorites" => "Optimizer",
        "Play" => "Gaming",
        "Windows" => "Tweak",
        "Help" => "Help",
        "Support" => "Help",
        _ => page
    };

    /// <summary>
    /// Shared builder for every Resolve entry. The single id argument fills both of the first two
    /// PageInfo constructor arguments, so each entry built here has those two values equal.
    /// </summary>
    private static PageInfo Info(string id, string subtitle, string description, string lead)
    {
        // The last argument is an empty collection expression, so no entry from this catalog
        // carries items in that position.
        return new PageInfo(id, id, subtitle, description, lead, []);
    }

    /// <summary>
    /// Built once when the type initializes and exposed through a getter with no setter, so every
    /// caller sees the same instance. The twenty topics keep the order written here. Their titles
    /// do not all equal page ids: "Getting started", "Subscription", "Clean RAM Cache" and
    /// "Troubleshooting" have no arm in Resolve.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Help { get; } =
    [
        new HelpTopic("Getting started", "brivolin Optimizer adjusts selected Windows and Fortnite-related settings. Open Dashboard to see status, then use Optimizer or Fortnite for the first pass. Every apply creates a backup when the module supports it."),
        new HelpTopic("Understanding optimizations", "Each option shows what it does, risk, whether a restart is needed, and the current versus recommended state. Apply makes the change. Restore returns the previous backup when one exists."),
        new HelpTopic("Fortnite", "Fortnite is a first-class page. It reports install and running state, then groups performance, input, network, and background options that relate to the game. Close Fortnite before applying modules that say the game must be closed."),
        new HelpTopic("Rainbow Six", "Rainbow Six Settings is a Premium page. Apply writes NVIDIA Reflex and Gameplay Quality into GameSettings.ini, plus documented Windows and GPU preference changes. Close Siege before applying so the game does not overwrite the file."),
        new HelpTopic("Gaming", "Gaming is the hub for Fortnite, Rainbow Six, and session tools. It is not a dump of every optimizer."),
        new HelpTopic("Tweak", "Tweak is the Windows optimization library organized by category, with search and filters. Every apply creates a backup when the module supports it."),
        new HelpTopic("App & Installer", "Scan installed applications from Windows uninstall registration. Uninstall uses the registered uninstaller. Critical Windows components and brivolin Optimizer cannot be removed."),
        new HelpTopic("Launchers", "Download official vendor installers (Steam, Epic, Ubisoft, EA, Battle.net, and others). Unknown mirrors are never used."),
        new HelpTopic("Background", "Background changes the Windows desktop wallpaper on this PC. Preview is inside brivolin; Apply writes the real wallpaper."),
        new HelpTopic("Crosshair", "Crosshair is a click-through Windows overlay with 30 presets. Classic Dot and Classic Plus are Free. The other 28 presets and Custom Crosshair require Premium from the server."),
        new HelpTopic("Donation", "Support brivolin with a PayPal donation. Top Supporters comes from the same API as the website. Email and payment details are never shown."),
        new HelpTopic("Network", "Network includes a real internet speed test (download, upload, ping, jitter) plus adapters and a diagnostic ping to 1.1.1.1. That ping is not a game-server latency claim."),
        new HelpTopic("Hardware", "Hardware shows CPU, GPU, RAM, storage, adapters, and Windows version from this PC. Temperatures appear only when a safe local source is available."),
        new HelpTopic("Display & GPU", "Display & GPU reads the attached monitors from Windows and NVIDIA settings from NVAPI when the driver exposes them. Apply always reads the value back. A 15-second keep/revert dialog protects unsafe display modes. Unsupported settings are labeled, never faked."),
        new HelpTopic("Startup", "Startup lists Run keys and Startup folders. Disable uses StartupApproved so entries are not deleted."),
        new HelpTopic("Privacy", "Privacy options change selected Windows privacy-related settings. Each card explains the change and includes Restore when a backup exists."),
        new HelpTopic("Account", "Account shows your profile, subscription, sessions, and sign-out. Premium is decided by the server, not a local checkbox."),
        new HelpTopic("Subscription", "Open Account or Premium to see plan, status, and renewal. Checkout goes through PayPal on the API. The desktop never stores payment secrets."),
        new HelpTopic("Clean RAM Cache", "Clean RAM Cache refreshes available system memory without closing applications. Figures come from GlobalMemoryStatusEx. File-cache flush uses SetSystemFileCacheSize when SeIncreaseQuotaPrivilege is present; otherwise unused working-set pages are released with EmptyWorkingSet. This is not garbage collection and is not an FPS claim."),
        new HelpTopic("Troubleshooting", "If the UI stays responsive but a scan is slow, wait for the loading state. If the API is unreachable, use Offline Mode and Retry. Restoring an option uses the last backup for that module.")
    ];
}
