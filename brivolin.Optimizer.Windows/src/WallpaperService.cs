/*
 * Sets, lists and restores desktop wallpapers through a COM object cast to IDesktopWallpaper,
 * created fresh on every call. Apply first records the fit and the current wallpaper of every
 * monitor as JSON, then copies the image into the program's Wallpaper folder and points the chosen
 * monitors at that copy. RestorePrevious reads that JSON back and reapplies it. Both compare what
 * Windows reports against what was set, and that comparison decides both Succeeded and Verified.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Windows;

/// <summary>A monitor the wallpaper can be applied to; Id is the IDesktopWallpaper device path.</summary>
public sealed class WallpaperMonitorChoice
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public bool Selected { get; set; } = true;
}

/// <summary>
/// Sets the real desktop wallpaper through the shell's IDesktopWallpaper, per monitor or on all.
/// The image is copied into the program's folder so it stays after the source is moved or the
/// program closes; the wallpaper it replaces is kept for RestorePrevious.
/// </summary>
public sealed class WallpaperService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string Folder => Path.Combine(ApplicationPaths.Root, "Wallpaper");
    private static string PreviousPath => Path.Combine(ApplicationPaths.Config, "wallpaper-previous.json");

    public bool HasPrevious => File.Exists(PreviousPath);

    public IReadOnlyList<WallpaperMonitorChoice> Monitors()
    {
        var list = new List<WallpaperMonitorChoice>();
        try
        {
            var desktop = Create();
            // The count is read again on every pass. Any COM failure ends the loop, and the catch
            // below returns the monitors gathered so far, possibly none.
            for (uint i = 0; i < desktop.GetMonitorDevicePathCount(); i++)
            {
                var id = desktop.GetMonitorDevicePathAt(i);
                var r = desktop.GetMonitorRECT(id);
                // The size comes from the monitor rectangle; Left 0 and Right 1920 give a width of
                // 1920.
                list.Add(new WallpaperMonitorChoice { Id = id, Label = $"Display {i + 1} · {r.Right - r.Left} × {r.Bottom - r.Top}" });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Applies the image with a fit mode (Center, Tile, Stretch, Fit, Fill or Span; any case) to
    /// the given monitors, or to all when monitorIds is null or empty.
    /// </summary>
    public Task<DisplayApplyResult> ApplyAsync(string sourcePath, string fit, IEnumerable<string>? monitorIds, CancellationToken ct)
        => Task.Run(() => Apply(sourcePath, fit, monitorIds), ct);

    /// <summary>Puts back the wallpaper and fit that the last Apply replaced.</summary>
    public Task<DisplayApplyResult> RestorePreviousAsync(CancellationToken ct) => Task.Run(RestorePrevious, ct);

    private static DisplayApplyResult Apply(string sourcePath, string fit, IEnumerable<string>? monitorIds)
    {
        try
        {
            if (!File.Exists(sourcePath)) return Result(false, "", "", "The selected image no longer exists.");
            // Matching ignores case, so "fill" works; a numeric string such as "3" also parses (as
            // Fit), and any other text falls back to Fill.
            if (!Enum.TryParse<Position>(fit, true, out var position)) position = Position.Fill;
            var desktop = Create();
            var all = Enumerable.Range(0, (int)desktop.GetMonitorDevicePathCount()).Select(i => desktop.GetMonitorDevicePathAt((uint)i)).ToList();
            // Both a null list and an empty one select every monitor that Windows reports.
            var targets = monitorIds?.ToList() is { Count: > 0 } chosen ? chosen : all;

            // This snapshot is taken before anything changes and covers every monitor, not just
            // the targets, so a restore also resets monitors that Apply left alone.
            var previous = new Previous(desktop.GetPosition(), all.Select(m => new PreviousItem(m, desktop.GetWallpaper(m))).ToList());
            ApplicationPaths.EnsureCreated();
            Directory.CreateDirectory(Folder);
            // The copy is named after the UTC time to the second, so two applies within the same
            // second write to the same file; the overwrite flag below lets that succeed.
            var copy = Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMddHHmmss}{Path.GetExtension(sourcePath)}");
            File.Copy(sourcePath, copy, true);
            // The snapshot is written before the wallpaper changes. It replaces any snapshot
            // already stored, so only the wallpaper in place just before this Apply can be
            // restored.
            File.WriteAllText(PreviousPath, JsonSerializer.Serialize(previous, Json));

            // The fit has no monitor argument, so it applies to the whole desktop.
            desktop.SetPosition(position);
            foreach (var monitor in targets) desktop.SetWallpaper(monitor, copy);
            // Verification passes only when every target reports the copied path, compared without
            // regard to case.
            var verified = targets.All(m => string.Equals(desktop.GetWallpaper(m), copy, StringComparison.OrdinalIgnoreCase));
            return Result(verified, string.Join("; ", previous.Items.Select(p => Path.GetFileName(p.Path))), Path.GetFileName(copy),
                verified ? $"Wallpaper applied to {targets.Count} monitor(s) ({position})." : "Windows did not report the new wallpaper on every monitor.");
        }
        catch (Exception ex) { return Result(false, "", "", "The wallpaper could not be set: " + ex.Message); }
    }

    private DisplayApplyResult RestorePrevious()
    {
        try
        {
            if (!HasPrevious) return Result(false, "", "", "No previous wallpaper is stored.");
            var previous = JsonSerializer.Deserialize<Previous>(File.ReadAllText(PreviousPath), Json);
            if (previous is null) return Result(false, "", "", "The stored previous wallpaper could not be read.");
            var desktop = Create();
            desktop.SetPosition(previous.Position);
            // Monitors whose stored path is empty are skipped, both here and in the check below.
            foreach (var item in previous.Items.Where(i => !string.IsNullOrEmpty(i.Path))) desktop.SetWallpaper(item.Monitor, item.Path);
            var verified = previous.Items.Where(i => !string.IsNullOrEmpty(i.Path)).All(i => string.Equals(desktop.GetWallpaper(i.Monitor), i.Path, StringComparison.OrdinalIgnoreCase));
            // The snapshot is deleted only after a verified restore, so HasPrevious stays true and
            // a failed restore can be tried again.
            if (verified) File.Delete(PreviousPath);
            return Result(verified, "", string.Join("; ", previous.Items.Select(i => Path.GetFileName(i.Path))), verified ? "Previous wallpaper restored." : "Windows did not report the previous wallpaper back.");
        }
        catch (Exception ex) { return Result(false, "", "", "The previous wallpaper could not be restored: " + ex.Message); }
    }

    /// <summary>
    /// Verified always equals Succeeded for wallpaper results.
    /// </summary>
    private static DisplayApplyResult Result(bool ok, string before, string after, string message)
        => new() { Setting = "Desktop wallpaper", Device = "Desktop", Before = before, After = after, Succeeded = ok, Verified = ok, Message = message };

    private static IDesktopWallpaper Create()
        => (IDesktopWallpaper)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD"))!)!;

    private sealed record PreviousItem(string Monitor, string Path);
    private sealed record Previous(Position Position, List<PreviousItem> Items);

    /// <summary>
    /// These numeric values are handed straight to the native fit setting and are also what the
    /// snapshot JSON stores.
    /// </summary>
    private enum Position { Center = 0, Tile = 1, Stretch = 2, Fit = 3, Fill = 4, Span = 5 }

    /// <summary>
    /// The four ints must stay in this order and layout to match the native rectangle returned by
    /// GetMonitorRECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// For an IUnknown-based COM interface, calls are bound by the position of each method, so
    /// these declarations must keep their order; removing or reordering one would call the wrong
    /// native method.
    /// </summary>
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetMonitorDevicePathAt(uint index);
        uint GetMonitorDevicePathCount();
        RECT GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(Position position);
        Position GetPosition();
    }
}
