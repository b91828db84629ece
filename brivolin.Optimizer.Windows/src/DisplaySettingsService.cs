/*
 * Reads each attached monitor's current mode, mode list, connection and HDR state, and changes
 * refresh rate, resolution or HDR on request. Enumerate joins two views of the same hardware: GDI
 * adapters from EnumDisplayDevices and DisplayConfig active paths, matched on the GDI device name.
 * The matched path supplies the adapter and target ids that MonitorInfo carries back into SetHdr.
 * Mode changes all go through Change, which edits a copy of the current DEVMODE, applies it, reads
 * the mode back and compares; SetHdr does the same for advanced colour. Every outcome, including
 * exceptions, passes through Record so the store sees each attempt.
 */
using System.Runtime.InteropServices;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Monitors and display modes through user32 (EnumDisplayDevices, EnumDisplaySettingsEx,
/// ChangeDisplaySettingsEx) and DisplayConfig (paths, names, advanced colour). Every change is
/// read back and recorded in the DisplayChangeStore.
/// </summary>
public sealed class DisplaySettingsService
{
    /// <summary>
    /// Receives every apply result through Record; shared by all change methods.
    /// </summary>
    private readonly DisplayChangeStore _store;

    public DisplaySettingsService(DisplayChangeStore store) => _store = store;

    /// <summary>
    /// Builds one MonitorInfo per adapter attached to the desktop and skips any adapter whose
    /// current mode cannot be read, so the list can be empty.
    /// </summary>
    public IReadOnlyList<MonitorInfo> Enumerate()
    {
        // Queried once up front, so each adapter below needs only a dictionary lookup instead of a
        // fresh DisplayConfig query.
        var paths = ActivePaths();
        var list = new List<MonitorInfo>();
        // Devices(null) lists adapters, and only those with the attached flag get a row, so
        // inactive outputs never appear.
        foreach (var adapter in Devices(null).Where(d => (d.StateFlags & AttachedToDesktop) != 0))
        {
            if (!TryCurrentMode(adapter.DeviceName, out var current)) continue;
            var modes = Modes(adapter.DeviceName);
            // Passing the adapter name lists the monitors under it. The first non-empty
            // description is the fallback name when DisplayConfig gives no friendly name.
            var monitorName = Devices(adapter.DeviceName).Select(m => m.DeviceString).FirstOrDefault(s => s.Length > 0);
            // On a miss the tuple stays default, so found is false and every path-derived field
            // below takes its fallback.
            paths.TryGetValue(adapter.DeviceName, out var path);
            var target = path.found ? TargetName(path.path.target) : default;
            var color = path.found ? AdvancedColor(path.path.target) : (ok: false, info: default(ADVANCED_COLOR_INFO));
            // Uses the bits documented on ADVANCED_COLOR_INFO. A value of 3 is supported and
            // enabled, so the status reads On. A value of 9 is supported but force disabled, so
            // hdrSupported is false and the status reads Not supported.
            var hdrSupported = color.ok && (color.info.value & 1) != 0 && (color.info.value & 8) == 0;
            var hdrEnabled = color.ok && (color.info.value & 2) != 0;
            // The DisplayConfig rational rate keeps fractions: 59940/1000 shows as 59.94 Hz in
            // ActiveSignal. RefreshHz below keeps the whole-number DEVMODE value. A zero
            // denominator falls back to DEVMODE.
            var refresh = path.found && path.path.target.refreshDen != 0 ? (double)path.path.target.refreshNum / path.path.target.refreshDen : current.dmDisplayFrequency;
            // VrrStatus comes from a system-wide DXGI query, so every monitor gets the same text.
            // Resolutions are labels ordered widest then tallest, with labels repeated across
            // refresh rates collapsed. RefreshRates lists only rates offered at the current width
            // and height, highest first.
            list.Add(new MonitorInfo
            {
                DeviceName = adapter.DeviceName,
                Name = !string.IsNullOrWhiteSpace(target.monitorFriendlyDeviceName) ? target.monitorFriendlyDeviceName : monitorName ?? "Display",
                Adapter = adapter.DeviceString,
                Connection = path.found ? Connection(path.path.target.outputTechnology) : "Unknown",
                Primary = (adapter.StateFlags & PrimaryDevice) != 0,
                Attached = true,
                Width = (int)current.dmPelsWidth,
                Height = (int)current.dmPelsHeight,
                RefreshHz = (int)current.dmDisplayFrequency,
                BitsPerPel = (int)current.dmBitsPerPel,
                HdrEnabled = hdrEnabled,
                HdrStatus = !color.ok ? "Unavailable" : !hdrSupported ? "Not supported" : hdrEnabled ? "On" : "Off",
                HdrCapability = !color.ok ? SettingCapability.Unavailable : hdrSupported ? SettingCapability.Supported : SettingCapability.Unsupported,
                VrrStatus = TearingSupported() ? "Variable refresh (tearing) supported by DXGI" : "Not reported by DXGI",
                BitDepth = color.ok ? color.info.bitsPerColorChannel : 0,
                ColorFormat = color.ok ? ColorEncoding(color.info.colorEncoding) : "Unavailable",
                ColorSpace = !color.ok ? "Unavailable" : hdrEnabled ? "HDR (BT.2100 PQ)" : "SDR (sRGB)",
                ActiveSignal = $"{current.dmPelsWidth} × {current.dmPelsHeight} @ {refresh:0.##} Hz",
                Modes = modes,
                Resolutions = modes.OrderByDescending(m => m.Width).ThenByDescending(m => m.Height).Select(m => m.Label).Distinct().ToList(),
                RefreshRates = modes.Where(m => m.Width == current.dmPelsWidth && m.Height == current.dmPelsHeight).Select(m => m.RefreshHz).Distinct().OrderByDescending(hz => hz).ToList(),
                AdapterId = path.found ? new Luid { Low = path.path.target.adapterLow, High = path.path.target.adapterHigh } : default,
                TargetId = path.found ? path.path.target.id : 0,
                SourceId = path.found ? path.path.source.id : 0
            });
        }
        return list;
    }

    /// <summary>GPU names; more than one means a multi-GPU system.</summary>
    public IReadOnlyList<string> VideoAdapters()
        => Devices(null).Where(d => (d.StateFlags & MirroringDriver) == 0 && d.DeviceString.Length > 0)
            .Select(d => d.DeviceString).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Captures the live mode for a later RestoreSnapshot. If the mode cannot be read, it uses the
    /// values cached in the MonitorInfo instead.
    /// </summary>
    public DisplaySnapshot Snapshot(MonitorInfo monitor, string name)
    {
        var ok = TryCurrentMode(monitor.DeviceName, out var mode);
        return new DisplaySnapshot
        {
            Name = name,
            DeviceName = monitor.DeviceName,
            Width = ok ? (int)mode.dmPelsWidth : monitor.Width,
            Height = ok ? (int)mode.dmPelsHeight : monitor.Height,
            RefreshHz = ok ? (int)mode.dmDisplayFrequency : monitor.RefreshHz,
            BitsPerPel = ok ? (int)mode.dmBitsPerPel : monitor.BitsPerPel
        };
    }

    /// <summary>
    /// Only the frequency bit is set in dmFields, so the current resolution and depth are left to
    /// the driver. Verification needs an exact match of the integer rate.
    /// </summary>
    public DisplayApplyResult ApplyRefresh(string deviceName, int hz)
        => Change("Refresh rate", deviceName, $"{hz} Hz", dm => { dm.dmDisplayFrequency = (uint)hz; dm.dmFields = DM_DISPLAYFREQUENCY; return dm; },
            dm => dm.dmDisplayFrequency == hz, dm => $"{dm.dmDisplayFrequency} Hz");

    /// <summary>
    /// Flags only width and height, which leaves refresh and colour depth to the driver. The
    /// read-back must match both dimensions exactly.
    /// </summary>
    public DisplayApplyResult ApplyResolution(string deviceName, int w, int h)
        => Change("Resolution", deviceName, $"{w} × {h}", dm => { dm.dmPelsWidth = (uint)w; dm.dmPelsHeight = (uint)h; dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT; return dm; },
            dm => dm.dmPelsWidth == w && dm.dmPelsHeight == h, dm => $"{dm.dmPelsWidth} × {dm.dmPelsHeight}");

    /// <summary>
    /// Restores size and refresh together in a single call. Verification ignores colour depth even
    /// when the depth is applied.
    /// </summary>
    public DisplayApplyResult RestoreSnapshot(DisplaySnapshot snapshot)
        => Change($"Restore {snapshot.Name}", snapshot.DeviceName, $"{snapshot.Width} × {snapshot.Height} @ {snapshot.RefreshHz} Hz", dm =>
            {
                dm.dmPelsWidth = (uint)snapshot.Width;
                dm.dmPelsHeight = (uint)snapshot.Height;
                dm.dmDisplayFrequency = (uint)snapshot.RefreshHz;
                dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
                // A BitsPerPel of zero or less leaves the depth unflagged, so the current depth is
                // kept.
                if (snapshot.BitsPerPel > 0) { dm.dmBitsPerPel = (uint)snapshot.BitsPerPel; dm.dmFields |= DM_BITSPERPEL; }
                return dm;
            },
            dm => dm.dmPelsWidth == snapshot.Width && dm.dmPelsHeight == snapshot.Height && dm.dmDisplayFrequency == snapshot.RefreshHz,
            dm => $"{dm.dmPelsWidth} × {dm.dmPelsHeight} @ {dm.dmDisplayFrequency} Hz");

    /// <summary>Turns Windows advanced colour (HDR) on or off for the monitor's DisplayConfig target.</summary>
    public DisplayApplyResult SetHdr(MonitorInfo monitor, bool enable)
    {
        // Only the adapter LUID and target id are needed to address the target; the other
        // PATH_TARGET fields stay zero.
        var target = new PATH_TARGET { adapterLow = monitor.AdapterId.Low, adapterHigh = monitor.AdapterId.High, id = monitor.TargetId };
        // Read before the change so the result can report the earlier state.
        var before = AdvancedColor(target);
        var beforeText = before.ok ? ((before.info.value & 2) != 0 ? "On" : "Off") : "Unavailable";
        var expected = enable ? "On" : "Off";
        int rc;
        try
        {
            // The header type and size tell DisplayConfigSetDeviceInfo how to read the request. A
            // value of 1 asks for on and 0 for off.
            var set = new SET_ADVANCED_COLOR
            {
                header = new DEVICE_INFO_HEADER { type = 10, size = Marshal.SizeOf<SET_ADVANCED_COLOR>(), adapterLow = target.adapterLow, adapterHigh = target.adapterHigh, id = target.id },
                value = enable ? 1u : 0u
            };
            rc = DisplayConfigSetDeviceInfo(ref set);
        }
        catch (Exception ex) { return Record(new DisplayApplyResult { Setting = "HDR", Device = monitor.DeviceName, Before = beforeText, After = beforeText, Expected = expected, Message = ex.Message }); }
        // The state is read back instead of relying on rc alone. Success needs both a zero return
        // and the target now reporting the expected state.
        var after = AdvancedColor(target);
        var afterText = after.ok ? ((after.info.value & 2) != 0 ? "On" : "Off") : "Unavailable";
        // Unlike Change, Succeeded and Verified are the same flag here, so an accepted but
        // unconfirmed change counts as not succeeded.
        var verified = rc == 0 && afterText == expected;
        return Record(new DisplayApplyResult
        {
            Setting = "HDR",
            Device = monitor.DeviceName,
            Before = beforeText,
            After = afterText,
            Expected = expected,
            Succeeded = verified,
            Verified = verified,
            Message = rc != 0 ? $"Windows refused the HDR change (error {rc})." : verified ? $"HDR turned {expected.ToLowerInvariant()}." : "Windows accepted the HDR change but it could not be verified."
        });
    }

    /// <summary>
    /// The shared apply path. edit returns a modified copy of the current mode; DEVMODE is a
    /// struct, so current stays untouched. matches decides whether the read-back equals the
    /// request, and describe formats a mode for Before and After.
    /// </summary>
    private DisplayApplyResult Change(string setting, string deviceName, string expected, Func<DEVMODE, DEVMODE> edit, Func<DEVMODE, bool> matches, Func<DEVMODE, string> describe)
    {
        try
        {
            // Without the current mode there is nothing to edit, so the attempt is recorded as
            // failed with no Before or After.
            if (!TryCurrentMode(deviceName, out var current))
                return Record(new DisplayApplyResult { Setting = setting, Device = deviceName, Expected = expected, Message = "Windows did not report the current display mode." });
            var before = describe(current);
            // Editing the live mode keeps dmSize and every unflagged field as the driver reported
            // them.
            var requested = edit(current);
            // CDS_UPDATEREGISTRY applies the mode now and also saves it as the device's stored
            // setting.
            var rc = ChangeDisplaySettingsEx(deviceName, ref requested, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
            // If the read-back fails, the pre-change mode is used as After, so matches judges the
            // old values.
            var after = TryCurrentMode(deviceName, out var readBack) ? readBack : current;
            // Verified needs an immediate success code. A restart-pending code counts as Succeeded
            // but is never Verified, and RestartSuggested tells the caller why.
            var verified = rc is DISP_CHANGE_SUCCESSFUL && matches(after);
            return Record(new DisplayApplyResult
            {
                Setting = setting,
                Device = deviceName,
                Before = before,
                After = describe(after),
                Expected = expected,
                Succeeded = rc is DISP_CHANGE_SUCCESSFUL or DISP_CHANGE_RESTART,
                Verified = verified,
                RestartSuggested = rc == DISP_CHANGE_RESTART,
                Message = rc switch
                {
                    DISP_CHANGE_SUCCESSFUL => verified ? $"{setting} set to {expected}." : $"Windows reported success, but the display reads {describe(after)}.",
                    DISP_CHANGE_RESTART => $"{setting} will change to {expected} after a restart.",
                    DISP_CHANGE_BADMODE => $"{expected} is not supported by this display.",
                    _ => $"Windows refused the change (code {rc})."
                }
            });
        }
        catch (Exception ex)
        {
            // Exceptions are recorded too, with no Before or After.
            return Record(new DisplayApplyResult { Setting = setting, Device = deviceName, Expected = expected, Message = ex.Message });
        }
    }

    /// <summary>
    /// Store failures are swallowed, so recording can never replace or hide the result returned to
    /// the caller.
    /// </summary>
    private DisplayApplyResult Record(DisplayApplyResult result)
    {
        try { _store.Record(result); } catch { }
        return result;
    }

    /// <summary>
    /// dmSize must be set before the call so the API knows the structure size.
    /// ENUM_CURRENT_SETTINGS asks for the active mode instead of an indexed one. Returns false on
    /// any exception.
    /// </summary>
    private static bool TryCurrentMode(string deviceName, out DEVMODE mode)
    {
        mode = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
        try { return EnumDisplaySettingsEx(deviceName, ENUM_CURRENT_SETTINGS, ref mode, 0); }
        catch { return false; }
    }

    /// <summary>
    /// Walks mode indices from 0 until EnumDisplaySettingsEx returns false. It keeps the first mode
    /// for each width, height and refresh triple, so later entries that differ only in colour depth
    /// are dropped. On an exception, the modes gathered so far are returned.
    /// </summary>
    private static List<DisplayModeInfo> Modes(string deviceName)
    {
        var modes = new List<DisplayModeInfo>();
        // One DEVMODE is reused for every index, and each call overwrites its mode fields.
        var dm = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
        try
        {
            for (var i = 0; EnumDisplaySettingsEx(deviceName, i, ref dm, 0); i++)
                if (!modes.Any(m => m.Width == dm.dmPelsWidth && m.Height == dm.dmPelsHeight && m.RefreshHz == dm.dmDisplayFrequency))
                    modes.Add(new DisplayModeInfo { Width = (int)dm.dmPelsWidth, Height = (int)dm.dmPelsHeight, RefreshHz = (int)dm.dmDisplayFrequency, BitsPerPel = (int)dm.dmBitsPerPel });
        }
        catch { }
        return modes;
    }

    private static List<DISPLAY_DEVICE> Devices(string? parent)
    {
        var list = new List<DISPLAY_DEVICE>();
        try
        {
            // Index-based enumeration gives no count, so the loop runs until EnumDisplayDevices
            // returns false.
            for (uint i = 0; ; i++)
            {
                // A fresh struct is made on each pass with cb set, because the API reads cb to
                // size what it writes.
                var d = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                if (!EnumDisplayDevices(parent, i, ref d, 0)) break;
                list.Add(d);
            }
        }
        catch { }
        return list;
    }

    /// <summary>Active DisplayConfig paths keyed by GDI device name (\\.\DISPLAYn).</summary>
    private static Dictionary<string, (bool found, PATH_INFO path)> ActivePaths()
    {
        // Names compare case-insensitively. The bool in the tuple lets a caller tell a found path
        // from the default that TryGetValue leaves on a miss.
        var map = new Dictionary<string, (bool, PATH_INFO)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The query has two steps: sizes first, then arrays of that size. Any non-zero return
            // yields an empty map, so Enumerate falls back to GDI data alone.
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount) != 0) return map;
            var paths = new PATH_INFO[pathCount];
            var modes = new MODE_INFO[modeCount];
            // The counts are passed by ref and can come back smaller, which is why only pathCount
            // entries are read below.
            if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return map;
            foreach (var path in paths.Take((int)pathCount))
            {
                // Asks DisplayConfig for the GDI name of each path's source, which is the key that
                // matches DISPLAY_DEVICE.DeviceName.
                var name = new SOURCE_NAME { header = new DEVICE_INFO_HEADER { type = 1, size = Marshal.SizeOf<SOURCE_NAME>(), adapterLow = path.source.adapterLow, adapterHigh = path.source.adapterHigh, id = path.source.id } };
                // When several paths resolve to the same source name, only the first is kept.
                if (DisplayConfigGetDeviceInfo(ref name) == 0 && !map.ContainsKey(name.viewGdiDeviceName))
                    map[name.viewGdiDeviceName] = (true, path);
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Returns default on any failure, so monitorFriendlyDeviceName is null and Enumerate uses the
    /// GDI monitor string.
    /// </summary>
    private static TARGET_NAME TargetName(PATH_TARGET target)
    {
        var name = new TARGET_NAME { header = new DEVICE_INFO_HEADER { type = 2, size = Marshal.SizeOf<TARGET_NAME>(), adapterLow = target.adapterLow, adapterHigh = target.adapterHigh, id = target.id } };
        try { return DisplayConfigGetDeviceInfo(ref name) == 0 ? name : default; }
        catch { return default; }
    }

    /// <summary>
    /// ok is true only when the query returned zero; callers must ignore info otherwise.
    /// </summary>
    private static (bool ok, ADVANCED_COLOR_INFO info) AdvancedColor(PATH_TARGET target)
    {
        var info = new ADVANCED_COLOR_INFO { header = new DEVICE_INFO_HEADER { type = 9, size = Marshal.SizeOf<ADVANCED_COLOR_INFO>(), adapterLow = target.adapterLow, adapterHigh = target.adapterHigh, id = target.id } };
        try { return (DisplayConfigGetDeviceInfo(ref info) == 0, info); }
        catch { return (false, info); }
    }

    /// <summary>DXGI_FEATURE_PRESENT_ALLOW_TEARING through IDXGIFactory5::CheckFeatureSupport.</summary>
    private static bool TearingSupported()
    {
        // Declared outside the try so finally can release whatever factory was created.
        var factory = IntPtr.Zero;
        try
        {
            var iid = new Guid("7632e1f5-ee65-4dca-87fd-84cd75f8838d");
            // A failed call or a null factory gives no answer, reported as not supported.
            if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == IntPtr.Zero) return false;
            var vtable = Marshal.ReadIntPtr(factory);
            // No managed interface is declared, so the method pointer is read from the object's
            // vtable and wrapped in a delegate. The vtable address is the first pointer stored in
            // the object.
            var check = Marshal.GetDelegateForFunctionPointer<CheckFeatureSupportFn>(Marshal.ReadIntPtr(vtable, 28 * IntPtr.Size));
            // Asks for the feature named in the summary with a 4-byte int output. Tearing counts
            // as supported only when the call returns zero and writes a non-zero value.
            return check(factory, 0, out var allow, 4) == 0 && allow != 0;
        }
        catch { return false; }
        finally { if (factory != IntPtr.Zero) Marshal.Release(factory); }
    }

    /// <summary>
    /// Codes not listed map to Other, and two codes share Indirect.
    /// </summary>
    private static string Connection(int technology) => technology switch
    {
        0 => "VGA",
        4 => "DVI",
        5 => "HDMI",
        6 => "LVDS",
        10 => "DisplayPort",
        11 => "Embedded DisplayPort",
        15 => "Miracast",
        16 or 17 => "Indirect",
        unchecked((int)0x80000000) => "Internal",
        _ => "Other"
    };

    /// <summary>
    /// Codes outside the four listed map to Other.
    /// </summary>
    private static string ColorEncoding(int encoding) => encoding switch
    {
        0 => "RGB",
        1 => "YCbCr 4:4:4",
        2 => "YCbCr 4:2:2",
        3 => "YCbCr 4:2:0",
        _ => "Other"
    };

    private const int ENUM_CURRENT_SETTINGS = -1;
    /// <summary>
    /// These are the return codes Change tells apart; any other code gets the generic refusal
    /// message.
    /// </summary>
    private const int DISP_CHANGE_SUCCESSFUL = 0, DISP_CHANGE_RESTART = 1, DISP_CHANGE_BADMODE = -2;
    private const uint CDS_UPDATEREGISTRY = 1, QDC_ONLY_ACTIVE_PATHS = 2;
    /// <summary>
    /// dmFields bits that tell ChangeDisplaySettingsEx which DEVMODE fields to apply.
    /// </summary>
    private const uint DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
    /// <summary>
    /// DISPLAY_DEVICE.StateFlags bits tested in Enumerate and VideoAdapters.
    /// </summary>
    private const int AttachedToDesktop = 1, PrimaryDevice = 4, MirroringDriver = 8;

    /// <summary>
    /// Matches the native method, with the object pointer passed explicitly as the first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CheckFeatureSupportFn(IntPtr self, int feature, out int data, int size);

    /// <summary>
    /// Field order and fixed string sizes must mirror the native layout, because dmSize is computed
    /// from this declaration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    /// <summary>
    /// cb is filled from this layout's marshalled size, so the field order and string lengths must
    /// match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_SOURCE { public uint adapterLow; public int adapterHigh; public uint id, modeInfoIdx, statusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_TARGET
    {
        public uint adapterLow; public int adapterHigh; public uint id, modeInfoIdx;
        public int outputTechnology, rotation, scaling;
        public uint refreshNum, refreshDen;
        public int scanLineOrdering, targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PATH_INFO { public PATH_SOURCE source; public PATH_TARGET target; public uint flags; }

    /// <summary>
    /// The explicit size gives each array element the length QueryDisplayConfig writes per mode
    /// entry.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct MODE_INFO { [FieldOffset(0)] public int infoType; }

    /// <summary>
    /// Shared prefix of every DisplayConfig request. size must cover the whole enclosing struct so
    /// the API knows how much it may fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DEVICE_INFO_HEADER { public int type, size; public uint adapterLow; public int adapterHigh; public uint id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SOURCE_NAME
    {
        public DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TARGET_NAME
    {
        public DEVICE_INFO_HEADER header;
        public uint flags;
        public int outputTechnology;
        public ushort edidManufactureId, edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    /// <summary>value bits: 1 supported, 2 enabled, 4 wide colour enforced, 8 force disabled.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ADVANCED_COLOR_INFO { public DEVICE_INFO_HEADER header; public uint value; public int colorEncoding, bitsPerColorChannel; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SET_ADVANCED_COLOR { public DEVICE_INFO_HEADER header; public uint value; }

    /// <summary>
    /// A null device enumerates adapters, and an adapter name enumerates the monitors under it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE displayDevice, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsEx(string deviceName, int modeNum, ref DEVMODE devMode, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, uint flags, IntPtr param);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

    /// <summary>
    /// [Out] marshals the natively filled arrays back to managed code.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] PATH_INFO[] paths, ref uint numModes, [Out] MODE_INFO[] modes, IntPtr topologyId);

    /// <summary>
    /// These overloads differ only in request type and share one native entry point; the header
    /// type inside each request tells them apart.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SOURCE_NAME request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref TARGET_NAME request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref ADVANCED_COLOR_INFO request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigSetDeviceInfo(ref SET_ADVANCED_COLOR request);

    /// <summary>
    /// Returns the factory for the given interface id; TearingSupported releases it.
    /// </summary>
    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
}
