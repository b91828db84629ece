using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    private readonly CrosshairController _crosshair;

    /// <summary>
    /// Gate for PushLiveStyle and the colour sync. It is false while settings, presets or colours
    /// are written in a batch, and until the crosshair page has finished loading.
    /// </summary>
    private bool _crosshairReady;

    /// <summary>The last style built for the overlay; null until the crosshair page is ready.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CrosshairIsLive))]
    private CrosshairStyle? crosshairLive;

    /// <summary>True once a live style is built; shows the page's "Live" label.</summary>
    public bool CrosshairIsLive => CrosshairLive is not null;

    [ObservableProperty]
    private bool crosshairIsPro;

    [ObservableProperty]
    private bool crosshairBusy;

    [ObservableProperty]
    private bool crosshairEnabled;

    [ObservableProperty]
    private CrosshairCard? selectedCrosshair;

    [ObservableProperty]
    private OverlayMonitor? selectedCrosshairMonitor;

    [ObservableProperty]
    private bool crosshairPremiumOpen;

    [ObservableProperty]
    private bool customCrosshairDraft;

    [ObservableProperty]
    private ImageSource? customCrosshairPreview;

    [ObservableProperty]
    private bool crosshairOutline;

    [ObservableProperty]
    private double crosshairRotation;

    [ObservableProperty]
    private int crosshairOffsetX;

    [ObservableProperty]
    private int crosshairOffsetY;

    [ObservableProperty]
    private AdminCrosshairItem? selectedAdminCrosshair;

    [ObservableProperty]
    private bool adminCrosshairFree;

    private void ApplySettingsToUi(CrosshairSettings settings)
    {
        // The ready flag stays false; the page load sets it once everything is filled.
        _crosshairReady = false;
        CrosshairEnabled = settings.Enabled;
        CrosshairSize = settings.Size;
        CrosshairOpacity = settings.Opacity;
        CrosshairThickness = settings.Thickness;
        CrosshairGap = settings.Gap;
        CrosshairLength = settings.Length;
        CrosshairOutline = settings.Outline;
        CrosshairOutlineThickness = settings.OutlineThickness;
        CrosshairCenterDot = settings.CenterDot;
        CrosshairDotSize = settings.DotSize;
        CrosshairRotation = settings.Rotation;
        CrosshairOffsetX = settings.OffsetX;
        CrosshairOffsetY = settings.OffsetY;
        CrosshairHotkeyEnabled = settings.HotkeyEnabled;
        CrosshairHotkey = settings.Hotkey;
        if (CrosshairCatalog.TryParseColor(settings.Color, out var r, out var g, out var b))
        {
            CrosshairColorHex = CrosshairCatalog.ToHex(r, g, b);
            CrosshairRed = r;
            CrosshairGreen = g;
            CrosshairBlue = b;
        }
    }

    private CrosshairStyle BuildLiveStyle()
    {
        // The shape flags are init-only, so the preset is cloned and the adjustable values set on
        // the copy.
        var style = (SelectedCrosshair?.Preset ?? CrosshairCatalog.Default()).Clone();
        style.Size = CrosshairSize;
        style.Opacity = CrosshairOpacity;
        style.Thickness = CrosshairThickness;
        style.Gap = CrosshairGap;
        style.Length = CrosshairLength;
        style.Outline = CrosshairOutline;
        style.OutlineThickness = CrosshairOutlineThickness;
        style.CenterDot = CrosshairCenterDot;
        style.DotSize = CrosshairDotSize;
        style.Rotation = CrosshairRotation;
        style.OffsetX = CrosshairOffsetX;
        style.OffsetY = CrosshairOffsetY;
        style.Color = CrosshairColorHex;
        return style;
    }

    private void PushLiveStyle()
    {
        if (!_crosshairReady)
        {
            return;
        }

        CrosshairLive = BuildLiveStyle();
        if (!_crosshair.IsShowing)
        {
            return;
        }

        _crosshair.UpdateStyle(CrosshairLive);
        if (SelectedCrosshairMonitor is not null)
        {
            _crosshair.MoveOverlayToMonitor(SelectedCrosshairMonitor);
        }
    }

    private void PersistCrosshairSettings()
    {
        _crosshairSettings = new CrosshairSettings
        {
            Enabled = CrosshairEnabled,
            SelectedId = SelectedCrosshair?.Key ?? _crosshairSettings.SelectedId,
            Size = CrosshairSize,
            Opacity = CrosshairOpacity,
            Thickness = CrosshairThickness,
            Gap = CrosshairGap,
            Length = CrosshairLength,
            Outline = CrosshairOutline,
            OutlineThickness = CrosshairOutlineThickness,
            CenterDot = CrosshairCenterDot,
            DotSize = CrosshairDotSize,
            Rotation = CrosshairRotation,
            Color = CrosshairColorHex,
            OffsetX = CrosshairOffsetX,
            OffsetY = CrosshairOffsetY,
            MonitorDeviceName = SelectedCrosshairMonitor?.DeviceName ?? _crosshairSettings.MonitorDeviceName,
            HotkeyEnabled = CrosshairHotkeyEnabled,
            Hotkey = CrosshairHotkey,
        };
        try
        {
            CrosshairLocalStore.SaveSettings(_crosshairSettings);
        }
        catch
        {
            CrosshairStatus = "Crosshair settings could not be saved.";
        }
    }

    private void RefreshCrosshairStatusLabels()
    {
        OnPropertyChanged(nameof(CrosshairOverlayState));
        OnPropertyChanged(nameof(CrosshairMonitorLabel));
        OnPropertyChanged(nameof(CrosshairSelectedName));
        OnPropertyChanged(nameof(CrosshairHotkeyLabel));
        OnPropertyChanged(nameof(CrosshairAccessLabel));
    }

    /// <summary>Null when the file is a PNG or WEBP within the size limits; otherwise the reason.</summary>
    private static string? ValidateCustomImage(string path, out ImageSource? preview)
    {
        preview = null;
        try
        {
            if (new FileInfo(path).Length > CrosshairLocalStore.MaxBytes)
            {
                return "The image is larger than 5 MB.";
            }

            using (var stream = File.OpenRead(path))
            {
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                if (frame.PixelWidth > CrosshairLocalStore.MaxDimension || frame.PixelHeight > CrosshairLocalStore.MaxDimension)
                {
                    return $"The image is larger than {CrosshairLocalStore.MaxDimension} × {CrosshairLocalStore.MaxDimension} pixels.";
                }
            }

            preview = DecodeFileThumbnail(path, 160);
            return null;
        }
        catch
        {
            return "The image could not be read. Choose a PNG or WEBP file.";
        }
    }

    /// <summary>Decodes any image Windows can read (WEBP needs the system codec) and writes it as PNG.</summary>
    private static void CopyAsPng(string source, string destination)
    {
        BitmapFrame frame;
        using (var input = File.OpenRead(source))
        {
            frame = BitmapDecoder.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var output = File.Create(destination);
        encoder.Save(output);
    }

    /// <summary>Loaded fully into memory and frozen, so the file is not kept open.</summary>
    private static ImageSource DecodeFileThumbnail(string path, int px)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.DecodePixelWidth = px;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Fetches the server's managed crosshair images: the list is cached for offline starts and
    /// previews are kept per version; the image itself is fetched on apply, where the server decides
    /// whether a premium one is handed out.
    /// </summary>
    private async Task LoadManagedCrosshairsAsync(CancellationToken ct)
    {
        var result = await _billing.CrosshairLibraryAsync(ct);
        if (!result.Succeeded || result.Value is null) return;
        CrosshairLocalStore.CacheLibrary(result.Value.Items);
        Directory.CreateDirectory(CrosshairLocalStore.CacheDir);
        foreach (var item in result.Value.Items)
        {
            var preview = CrosshairLocalStore.CachedPreviewPath(item.Id, item.Version);
            if (!File.Exists(preview) && await _billing.CrosshairPreviewAsync(item.Id, ct) is { Succeeded: true, Value: { } png })
                await File.WriteAllBytesAsync(preview, png, ct);
        }
        AddManagedCrosshairCards(result.Value.Items);
    }

    /// <summary>Puts the managed cards of the given list (the server's or the cached one) after the presets.</summary>
    private void AddManagedCrosshairCards(IReadOnlyList<CrosshairLibraryItem> items)
    {
        var cards = new List<CrosshairCard>();
        foreach (var item in items.OrderBy(i => i.SortOrder))
        {
            var key = "library:" + item.Id.ToString("N");
            var card = new CrosshairCard
            {
                Key = key,
                Id = item.Id,
                Name = item.Name,
                Category = item.Category,
                IsFree = item.IsFree,
                RequiresPremium = item.RequiresPremium,
                LocalPath = CrosshairLocalStore.CachedAssetPath(item.Id, item.Version),
                Locked = item.RequiresPremium && !CrosshairIsPro,
                Selected = SelectedCrosshair?.Key == key
            };
            var preview = CrosshairLocalStore.CachedPreviewPath(item.Id, item.Version);
            try
            {
                if (File.Exists(preview)) card.Preview = DecodeFileThumbnail(preview, 96);
            }
            catch
            {
                // The card stays without a preview.
            }
            cards.Add(card);
        }
        CrosshairLibrary = CrosshairLibrary.Where(c => c.Preset is not null).Concat(cards).ToList();
    }

    /// <summary>Downloads a managed card's image once; returns the failure text, or null when the file is there.</summary>
    private async Task<string?> FetchManagedCrosshairAsync(CrosshairCard card)
    {
        if (File.Exists(card.LocalPath)) return null;
        var asset = await _billing.CrosshairAssetAsync(card.Id, CancellationToken.None);
        if (!asset.Succeeded || asset.Value is null) return asset.Message;
        await File.WriteAllBytesAsync(card.LocalPath, asset.Value);
        return null;
    }
}
