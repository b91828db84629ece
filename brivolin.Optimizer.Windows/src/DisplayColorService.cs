/*
 * Controls per-display colour by combining three backends: a 768-entry gdi32 gamma ramp, DDC/CI
 * brightness and contrast through dxva2, and NVIDIA Digital Vibrance through the injected settings
 * service. Probe decides which backends work, and its capabilities object then steers Read,
 * Preview, Apply and BuildRamp. When DDC/CI is present it carries brightness and contrast, and the
 * ramp leaves them neutral. Apply writes each supported backend, reads values back to verify them,
 * remembers the values per device only on full success, and records the outcome in the change
 * store. RestoreDefault clears that memory, so Read falls back to fresh values.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Display colour through the gdi32 gamma ramp (gamma, temperature, RGB, and brightness/contrast
/// when DDC/CI is absent), dxva2 DDC/CI for monitor brightness and contrast, and NVIDIA Digital
/// Vibrance for saturation. Sliders run 0-100 with 50 neutral; gamma is 0.5-2.5.
/// </summary>
public sealed class DisplayColorService
{
    private readonly NvidiaSettingsService _nvidia;
    private readonly DisplayChangeStore _store;
    /// <summary>
    /// Last values that applied with no failures, keyed by device name ignoring case. Read starts
    /// from them, Apply uses them as its "before" state, and RestoreDefault removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ColorValues> _applied = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string ProfilesPath => Path.Combine(ApplicationPaths.Config, "color-profiles.json");

    public DisplayColorService(NvidiaSettingsService nvidia, DisplayChangeStore store)
    {
        _nvidia = nvidia;
        _store = store;
    }

    public ColorCapabilities Probe(string device)
    {
        var ramp = new ushort[768];
        // Each WithDc call opens and deletes its own DC, so a failure in either step is reported
        // only as false.
        var readable = WithDc(device, dc => GetDeviceGammaRamp(dc, ramp));
        // Writing the current ramp back changes nothing on screen and tells whether writes work.
        var writable = readable && WithDc(device, dc => SetDeviceGammaRamp(dc, ramp));
        // Writable implies readable, because the write is attempted only after a successful read;
        // a ramp that reads but won't write is ReadOnly.
        var rampCap = writable ? SettingCapability.Supported : readable ? SettingCapability.ReadOnly : SettingCapability.Unsupported;
        var ddcBrightness = Ddc(device, false, null).ok;
        var ddcContrast = Ddc(device, true, null).ok;
        var vibrance = _nvidia.ReadDigitalVibrance().ok;
        var available = new List<string>();
        if (writable) available.Add("gamma ramp");
        if (ddcBrightness || ddcContrast) available.Add("DDC/CI monitor controls");
        if (vibrance) available.Add("NVIDIA Digital Vibrance");
        return new ColorCapabilities
        {
            GammaRamp = rampCap,
            Gamma = rampCap,
            Temperature = rampCap,
            Rgb = rampCap,
            Brightness = ddcBrightness ? SettingCapability.Supported : rampCap,
            Contrast = ddcContrast ? SettingCapability.Supported : rampCap,
            Saturation = vibrance ? SettingCapability.Supported : SettingCapability.Unsupported,
            DigitalVibrance = vibrance ? SettingCapability.Supported : SettingCapability.Unsupported,
            DdcBrightness = ddcBrightness ? SettingCapability.Supported : SettingCapability.Unsupported,
            DdcContrast = ddcContrast ? SettingCapability.Supported : SettingCapability.Unsupported,
            LivePreview = writable,
            Message = available.Count == 0 ? "This display exposes no colour control to Windows." : "Available: " + string.Join(", ", available) + "."
        };
    }

    /// <summary>The values last applied to this device, else neutral; DDC and vibrance are read live.</summary>
    public ColorValues Read(string device, ColorCapabilities caps)
    {
        // Cloning keeps later edits by the caller from changing the stored entry. The DDC and
        // vibrance values below then overwrite the remembered ones, so hardware state wins.
        var values = _applied.TryGetValue(device, out var last) ? Clone(last) : new ColorValues();
        if (caps.DdcBrightness == SettingCapability.Supported && Ddc(device, false, null) is { ok: true } b) values.Brightness = b.percent;
        if (caps.DdcContrast == SettingCapability.Supported && Ddc(device, true, null) is { ok: true } c) values.Contrast = c.percent;
        var v = _nvidia.ReadDigitalVibrance();
        if (v.ok)
        {
            // Driver vibrance is rescaled to 0-100, and Min/Max are set to 0/100 so that Clamp
            // bounds the value on the same scale. Example: driver range 0-63 with current 50 gives
            // round(79.37) = 79.
            values.DigitalVibrance = values.Saturation = ToPercent(v.current, v.min, v.max);
            values.VibranceDefault = ToPercent(v.def, v.min, v.max);
            values.VibranceMin = 0;
            values.VibranceMax = 100;
        }
        return values;
    }

    public IReadOnlyList<ColorProfile> LoadProfiles()
    {
        // A missing file, unreadable JSON or a null result all yield an empty list, so a damaged
        // profiles file never throws here.
        try { return File.Exists(ProfilesPath) ? JsonSerializer.Deserialize<List<ColorProfile>>(File.ReadAllText(ProfilesPath), Json) ?? [] : []; }
        catch { return []; }
    }

    public void SaveProfiles(IEnumerable<ColorProfile> profiles)
    {
        // The config folder must exist before the write. Write or serialisation errors are not
        // caught and reach the caller.
        ApplicationPaths.EnsureCreated();
        File.WriteAllText(ProfilesPath, JsonSerializer.Serialize(profiles.ToList(), Json));
    }

    public IReadOnlyList<ColorProfile> BuiltInPresets(ColorCapabilities caps)
    {
        // Without vibrance support every preset holds saturation at 50, so a preset never asks for
        // a change the display can't make. Temperature and RGB are left at their ColorValues
        // defaults.
        var saturation = caps.Saturation == SettingCapability.Supported;
        ColorProfile Preset(string name, int brightness, int contrast, int sat, double gamma) => new()
        {
            Name = name,
            BuiltIn = true,
            Values = new ColorValues { Brightness = brightness, Contrast = contrast, Saturation = saturation ? sat : 50, DigitalVibrance = saturation ? sat : 50, Gamma = gamma }
        };
        return
        [
            Preset("Default", 50, 50, 50, 1.0),
            Preset("Gaming", 54, 55, 62, 1.1),
            Preset("FPS", 58, 56, 68, 1.2),
            Preset("Competitive", 60, 60, 75, 1.25)
        ];
    }

    /// <summary>Writes the gamma ramp only; nothing is committed or recorded.</summary>
    public ColorApplyResult Preview(string device, ColorValues values, ColorCapabilities caps)
    {
        if (!caps.LivePreview) return new ColorApplyResult { Message = "Live preview is not available on this display." };
        // Leaves _applied and the change store untouched, so a preview can be overwritten by Apply
        // or by a restore.
        var ok = WithDc(device, dc => SetDeviceGammaRamp(dc, BuildRamp(values, caps)));
        return new ColorApplyResult { Succeeded = ok, Message = ok ? "" : "Windows rejected the preview gamma ramp." };
    }

    public ColorApplyResult Apply(string device, ColorValues values, ColorCapabilities caps)
    {
        // Taken before any write, so it gives the Before text for the record.
        var before = _applied.TryGetValue(device, out var last) ? last : new ColorValues();
        var failures = new List<string>();
        var verified = true;
        if (caps.GammaRamp == SettingCapability.Supported)
        {
            var ramp = BuildRamp(values, caps);
            var readBack = new ushort[768];
            if (!WithDc(device, dc => SetDeviceGammaRamp(dc, ramp))) failures.Add("gamma ramp");
            else verified &= WithDc(device, dc => GetDeviceGammaRamp(dc, readBack)) && ramp.Zip(readBack).All(p => Math.Abs(p.First - p.Second) <= 656);
        }
        if (caps.DdcBrightness == SettingCapability.Supported)
        {
            if (!Ddc(device, false, values.Brightness).ok) failures.Add("DDC/CI brightness");
            else verified &= Math.Abs(Ddc(device, false, null).percent - values.Brightness) <= 2;
        }
        if (caps.DdcContrast == SettingCapability.Supported)
        {
            if (!Ddc(device, true, values.Contrast).ok) failures.Add("DDC/CI contrast");
            else verified &= Math.Abs(Ddc(device, true, null).percent - values.Contrast) <= 2;
        }
        if (caps.DigitalVibrance == SettingCapability.Supported)
        {
            // The UI sends vibrance on its own 0-100 scale; the driver's range can differ.
            var range = _nvidia.ReadDigitalVibrance();
            // Maps the 0-100 slider onto the driver range. Example: range 0-63 and slider 50 give
            // 0 + Math.Round(31.5) = 32 (banker's rounding). Vibrance is not read back, so only
            // its write result counts.
            var result = _nvidia.SetDigitalVibrance(range.min + (int)Math.Round((range.max - range.min) * values.DigitalVibrance / 100.0));
            if (!result.Succeeded) failures.Add("Digital Vibrance");
        }
        // Any single failure leaves the stored values and the After text at their previous state.
        if (failures.Count == 0) _applied[device] = Clone(values);
        var outcome = new ColorApplyResult
        {
            Succeeded = failures.Count == 0,
            Verified = failures.Count == 0 && verified,
            Before = Describe(before),
            After = Describe(failures.Count == 0 ? values : before),
            Message = failures.Count > 0 ? "Windows rejected: " + string.Join(", ", failures) + "." : verified ? "Display colour applied and verified." : "Display colour applied, but the read-back differed."
        };
        Record(device, "Display colour", outcome);
        return outcome;
    }

    /// <summary>
    /// Goes through Apply so a restore gets the same verification and recording.
    /// </summary>
    public ColorApplyResult RestorePrevious(string device, ColorValues previous, ColorCapabilities caps) => Apply(device, previous, caps);

    /// <summary>Linear gamma ramp and the driver's default vibrance.</summary>
    public ColorApplyResult RestoreDefault(string device)
    {
        var neutral = new ColorValues();
        // A fresh capabilities object is passed, so the ramp is built from the neutral values
        // without the DDC override. DDC/CI brightness and contrast are not touched here.
        var ok = WithDc(device, dc => SetDeviceGammaRamp(dc, BuildRamp(neutral, new ColorCapabilities())));
        var v = _nvidia.ReadDigitalVibrance();
        // Vibrance goes back to the driver's own default and only counts when the driver can be
        // read.
        if (v.ok) ok &= _nvidia.SetDigitalVibrance(v.def).Succeeded;
        // Clearing the entry makes later Read calls start from a fresh ColorValues.
        if (ok) _applied.TryRemove(device, out _);
        var outcome = new ColorApplyResult { Succeeded = ok, Verified = ok, After = Describe(neutral), Message = ok ? "Display colour reset to defaults." : "Windows rejected the default colour values." };
        Record(device, "Display colour reset", outcome);
        return outcome;
    }

    /// <summary>
    /// Copies every field into a new instance so that stored values and caller values never share
    /// an object.
    /// </summary>
    public static ColorValues Clone(ColorValues v) => new()
    {
        Brightness = v.Brightness, Contrast = v.Contrast, Saturation = v.Saturation, Gamma = v.Gamma, Temperature = v.Temperature,
        Red = v.Red, Green = v.Green, Blue = v.Blue, DigitalVibrance = v.DigitalVibrance,
        VibranceMin = v.VibranceMin, VibranceDefault = v.VibranceDefault, VibranceMax = v.VibranceMax
    };

    public static void Clamp(ColorValues v, ColorCapabilities caps)
    {
        v.Brightness = Math.Clamp(v.Brightness, 0, 100);
        v.Contrast = Math.Clamp(v.Contrast, 0, 100);
        v.Saturation = Math.Clamp(v.Saturation, 0, 100);
        v.Temperature = Math.Clamp(v.Temperature, 0, 100);
        v.Red = Math.Clamp(v.Red, 0, 100);
        v.Green = Math.Clamp(v.Green, 0, 100);
        v.Blue = Math.Clamp(v.Blue, 0, 100);
        v.Gamma = Math.Clamp(v.Gamma, 0.5, 2.5);
        // The bounds are sorted, so reversed Min/Max still give a valid range.
        v.DigitalVibrance = Math.Clamp(v.DigitalVibrance, Math.Min(v.VibranceMin, v.VibranceMax), Math.Max(v.VibranceMin, v.VibranceMax));
    }

    /// <summary>
    /// 3 × 256 ramp: contrast around mid-grey, brightness offset, gamma, then per-channel gains from
    /// temperature (warm lowers blue, cool lowers red) and RGB (50 = 1.0). Brightness and contrast
    /// stay neutral here when DDC/CI carries them.
    /// </summary>
    internal static ushort[] BuildRamp(ColorValues v, ColorCapabilities caps)
    {
        // The DDC override forces 50, which is the identity value in the formula below.
        var brightness = caps.DdcBrightness == SettingCapability.Supported ? 50 : v.Brightness;
        var contrast = caps.DdcContrast == SettingCapability.Supported ? 50 : v.Contrast;
        // Temperature maps to t in -1..1. Example: at 100 (t = 1), red gain 1, green 0.85, blue
        // 0.65; at 0, red 0.65 and blue 1. RGB sliders scale as 0.5 + value/100, so 50 gives 1.0.
        var t = (v.Temperature - 50) / 50.0;
        double[] gains =
        [
            (t < 0 ? 1 + 0.35 * t : 1) * (0.5 + v.Red / 100.0),
            (1 - 0.15 * Math.Abs(t)) * (0.5 + v.Green / 100.0),
            (t > 0 ? 1 - 0.35 * t : 1) * (0.5 + v.Blue / 100.0)
        ];
        var ramp = new ushort[768];
        for (var c = 0; c < 3; c++)
            for (var i = 0; i < 256; i++)
            {
                // Contrast scales distance from mid-grey and brightness adds up to ±0.25. Example:
                // brightness 70 and contrast 50 put entry 0 at 0.1; contrast 100 sends entry 0 to
                // -0.5, clamped to 0.
                var x = (i / 255.0 - 0.5) * (contrast / 50.0) + 0.5 + (brightness - 50) / 200.0;
                // The exponent is 1/gamma, with a 0.1 floor that guards against zero or negative
                // gamma. Example: gamma 2.0 maps 0.25 to 0.5.
                x = Math.Pow(Math.Clamp(x, 0, 1), 1 / Math.Max(v.Gamma, 0.1)) * gains[c];
                // Channels are stored back-to-back: red 0-255, green 256-511, blue 512-767, each
                // scaled to 0-65535.
                ramp[c * 256 + i] = (ushort)Math.Round(Math.Clamp(x, 0, 1) * 65535);
            }
        return ramp;
    }

    private void Record(string device, string setting, ColorApplyResult r)
    {
        // Store errors are swallowed so that recording can never change the result returned to the
        // caller.
        try { _store.Record(new DisplayApplyResult { Setting = setting, Device = device, Before = r.Before, After = r.After, Succeeded = r.Succeeded, Verified = r.Verified, Message = r.Message }); }
        catch { }
    }

    private static string Describe(ColorValues v)
        => $"Brightness {v.Brightness}, Contrast {v.Contrast}, Saturation {v.Saturation}, Gamma {v.Gamma:0.00}, Temperature {v.Temperature}, RGB {v.Red}/{v.Green}/{v.Blue}";

    /// <summary>
    /// Example: value 50, min 0, max 63 gives 79. An empty or inverted range returns 50 instead of
    /// dividing by zero.
    /// </summary>
    private static int ToPercent(int value, int min, int max) => max > min ? (int)Math.Round(100.0 * (value - min) / (max - min)) : 50;

    private static bool WithDc(string device, Func<IntPtr, bool> action)
    {
        try
        {
            // Opens a DC for the display by device name. A zero handle or any exception becomes
            // false, and DeleteDC always runs once a DC exists.
            var dc = CreateDC(null, device, null, IntPtr.Zero);
            if (dc == IntPtr.Zero) return false;
            try { return action(dc); }
            finally { DeleteDC(dc); }
        }
        catch { return false; }
    }

    /// <summary>Reads (set = null) or writes DDC/CI brightness or contrast as a 0-100 percentage.</summary>
    private static (bool ok, int percent) Ddc(string device, bool contrast, int? set)
    {
        try
        {
            // Finds the monitor handle by matching the device name case-insensitively. No match,
            // or zero physical monitors, counts as no DDC support.
            var monitor = OverlayMonitors.List().FirstOrDefault(m => string.Equals(m.DeviceName, device, StringComparison.OrdinalIgnoreCase));
            if (monitor is null || !GetNumberOfPhysicalMonitorsFromHMONITOR(monitor.Handle, out var count) || count == 0) return (false, 0);
            var physical = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(monitor.Handle, count, physical)) return (false, 0);
            try
            {
                // Only the first physical monitor behind the handle is read or written.
                var h = physical[0].hPhysicalMonitor;
                uint min, current, max;
                var ok = contrast ? GetMonitorContrast(h, out min, out current, out max) : GetMonitorBrightness(h, out min, out current, out max);
                if (!ok) return (false, 0);
                if (set is null) return (true, ToPercent((int)current, (int)min, (int)max));
                // Integer arithmetic truncates the level. Example: range 0-50 and 75 percent give
                // 37, which reads back as 74.
                var level = (uint)(min + (max - min) * Math.Clamp(set.Value, 0, 100) / 100);
                return (contrast ? SetMonitorContrast(h, level) : SetMonitorBrightness(h, level), set.Value);
            }
            finally { DestroyPhysicalMonitors(count, physical); }
        }
        catch { return (false, 0); }
    }

    /// <summary>
    /// Unicode layout with a 128-character inline description, matching the dxva2 structure so the
    /// array marshals with the right stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PHYSICAL_MONITOR
    {
        public IntPtr hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string? driver, string device, string? output, IntPtr initData);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// Both ramp calls need a 768-entry array: three channels of 256 values.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool GetDeviceGammaRamp(IntPtr dc, [Out] ushort[] ramp);

    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(IntPtr dc, [In] ushort[] ramp);

    /// <summary>
    /// These dxva2 calls report failure through a false return; callers here treat false as no
    /// support or as a rejected write.
    /// </summary>
    [DllImport("dxva2.dll")]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr monitor, out uint count);

    [DllImport("dxva2.dll")]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr monitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);

    [DllImport("dxva2.dll")]
    private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);

    [DllImport("dxva2.dll")]
    private static extern bool GetMonitorBrightness(IntPtr monitor, out uint min, out uint current, out uint max);

    [DllImport("dxva2.dll")]
    private static extern bool SetMonitorBrightness(IntPtr monitor, uint value);

    [DllImport("dxva2.dll")]
    private static extern bool GetMonitorContrast(IntPtr monitor, out uint min, out uint current, out uint max);

    [DllImport("dxva2.dll")]
    private static extern bool SetMonitorContrast(IntPtr monitor, uint value);
}
