/*
 * Describes a fixed catalog of installer downloads and a bindable row that tracks one install's
 * progress. LauncherCatalog.All holds ten LauncherDefinition entries built through Def. A
 * LauncherRow wraps one definition, exposes its fields read-only, and raises PropertyChanged for
 * each status property so a bound view refreshes. Cancellation goes through a
 * CancellationTokenSource that the caller creates and attaches with BindCancel.
 */
namespace brivolin.Optimizer.Application;

public sealed class LauncherDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// These defaults apply only when a definition is created without setting them; every Def call
    /// sets all fields explicitly.
    /// </summary>
    public string Category { get; init; } = "Gaming";
    public string OfficialPage { get; init; } = string.Empty;
    /// <summary>
    /// Null means there is no direct installer link, only the official page; exactly one entry in
    /// All has a null value.
    /// </summary>
    public string? DirectUrl { get; init; }
    public string FileName { get; init; } = "setup.exe";
}

/// <summary>
/// Definition fields are pass-through getters that never raise PropertyChanged; only the five
/// mutable status properties notify.
/// </summary>
public sealed class LauncherRow : System.ComponentModel.INotifyPropertyChanged
{
    private string _status = "Ready";
    private string _progressText = string.Empty;
    private int _progress;
    private bool _busy;
    private bool _canCancel;
    /// <summary>
    /// Set only by BindCancel; the row never creates or disposes it, so ownership stays with the
    /// caller that bound it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;

    public LauncherDefinition Definition { get; }

    public LauncherRow(LauncherDefinition definition) => Definition = definition;

    public string Id => Definition.Id;
    public string Name => Definition.Name;
    public string Publisher => Definition.Publisher;
    public string Description => Definition.Description;
    public string Category => Definition.Category;
    public string OfficialPage => Definition.OfficialPage;

    /// <summary>
    /// Setters assign and notify unconditionally, so writing the same value still raises
    /// PropertyChanged. No setter checks ranges, so Progress accepts any int.
    /// </summary>
    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            Changed(nameof(Status));
        }
    }

    public string ProgressText
    {
        get => _progressText;
        set
        {
            _progressText = value;
            Changed(nameof(ProgressText));
        }
    }

    public int Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            Changed(nameof(Progress));
        }
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            Changed(nameof(Busy));
        }
    }

    public bool CanCancel
    {
        get => _canCancel;
        set
        {
            _canCancel = value;
            Changed(nameof(CanCancel));
        }
    }

    /// <summary>
    /// A later call replaces the previous source, so Cancel then affects only the most recently
    /// bound operation.
    /// </summary>
    public void BindCancel(System.Threading.CancellationTokenSource cts) => _cts = cts;

    /// <summary>
    /// Does nothing when no source is bound, and exceptions from Cancel, such as on an already
    /// disposed source, are swallowed. Busy and CanCancel are left for the caller to reset.
    /// </summary>
    public void Cancel()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The handler is read once through ?., so a subscriber removed concurrently does not cause a
    /// null invocation.
    /// </summary>
    private void Changed(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public static class LauncherCatalog
{
    /// <summary>
    /// Arguments are positional, with the page before the direct URL and the file name last.
    /// Swapping url and file would still compile, since both are strings.
    /// </summary>
    private static LauncherDefinition Def(string id, string name, string publisher, string description, string category, string page, string? url, string file) =>
        new()
        {
            Id = id,
            Name = name,
            Publisher = publisher,
            Description = description,
            Category = category,
            OfficialPage = page,
            DirectUrl = url,
            FileName = file,
        };

    /// <summary>
    /// Built once as a read-only list in display order, with eight Gaming and two Utilities
    /// entries. FileName is set independently and need not match the final segment of DirectUrl.
    /// </summary>
    public static IReadOnlyList<LauncherDefinition> All { get; } =
    [
        Def("steam", "Steam", "Valve", "Official Steam client.", "Gaming",
            "https://store.steampowered.com/about/",
            "https://cdn.akamai.steamstatic.com/client/installer/SteamSetup.exe", "SteamSetup.exe"),
        Def("epic", "Epic Games Launcher", "Epic Games", "Official Epic Games Store launcher.", "Gaming",
            "https://store.epicgames.com/download",
            "https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi",
            "EpicGamesLauncherInstaller.msi"),
        Def("ubisoft", "Ubisoft Connect", "Ubisoft", "Official Ubisoft Connect client.", "Gaming",
            "https://ubisoftconnect.com/", "https://static3.cdn.ubi.com/orbit/launcher_installer/UbisoftConnectInstaller.exe",
            "UbisoftConnectInstaller.exe"),
        Def("ea", "EA app", "Electronic Arts", "Official EA app installer.", "Gaming",
            "https://www.ea.com/ea-app",
            "https://origin-a.akamaihd.net/EA-Desktop-Client-Download/installer-releases/EAappInstaller.exe",
            "EAappInstaller.exe"),
        Def("battlenet", "Battle.net", "Blizzard Entertainment", "Official Battle.net desktop app.", "Gaming",
            "https://download.battle.net/", "https://downloader.battle.net/download/getInstaller?os=win&installer=Battle.net-Setup.exe",
            "Battle.net-Setup.exe"),
        Def("riot", "Riot Client", "Riot Games", "Opens the official Riot download page (installer varies by region).", "Gaming",
            "https://riotgames.com/en", null, "RiotClientInstaller.exe"),
        Def("rockstar", "Rockstar Games Launcher", "Rockstar Games", "Official Rockstar Games Launcher.", "Gaming",
            "https://www.rockstargames.com/newswire/article/528425/rockstar-games-launcher",
            "https://gamedownloads.rockstargames.com/public/installer/Rockstar-Games-Launcher.exe",
            "Rockstar-Games-Launcher.exe"),
        Def("minecraft", "Minecraft Launcher", "Mojang / Microsoft", "Official Minecraft Launcher for Windows.", "Gaming",
            "https://www.minecraft.net/en-us/download", "https://launcher.mojang.com/download/MinecraftInstaller.exe",
            "MinecraftInstaller.exe"),
        Def("discord", "Discord", "Discord Inc.", "Official Discord desktop installer.", "Utilities",
            "https://discord.com/download",
            "https://discord.com/api/downloads/distributions/app/installers/latest?channel=stable&platform=win&arch=x64",
            "DiscordSetup.exe"),
        Def("chrome", "Google Chrome", "Google", "Official Chrome installer from Google.", "Utilities",
            "https://www.google.com/chrome/",
            "https://dl.google.com/chrome/install/latest/chrome_installer.exe", "ChromeSetup.exe"),
    ];
}
