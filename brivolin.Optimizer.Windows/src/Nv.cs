/*
 * Wraps the NVIDIA driver's NVAPI library so the rest of the program can do three things: read GPU
 * name, driver version, memory, load, temperature, clocks and fan speed; enumerate displays and
 * read or change a level through the Dvc calls; and query or change driver settings profiles
 * through the Drs calls. Load finds nvapi64.dll in the system directory and keeps its query
 * export. Every public method then goes through Call, which asks that export for a function
 * pointer by numeric ID, wraps it in the matching delegate type and caches it. Struct queries
 * allocate unmanaged memory, stamp a version word from Ver, make the call, copy the result back
 * and free the memory, treating status 0 as success.
 */
using System.Runtime.InteropServices;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Direct NVAPI interop via nvapi64.dll.
/// Uses nvapi_QueryInterface to resolve function pointers by ID hash.
/// No third-party NVIDIA tools required — only user's installed driver.
/// </summary>
internal static class Nv
{
    /// <summary>
    /// Native module handle from Load, kept for the process lifetime because nothing here frees it.
    /// </summary>
    private static IntPtr _lib;
    /// <summary>
    /// Delegate over the exported query function; non-null means Load succeeded, and Call refuses
    /// any uncached ID while it is null.
    /// </summary>
    private static QueryDelegate? _query;

    // --- Delegate types for every NVAPI function we call ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr QueryDelegate(uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatus();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusErr(int status, IntPtr message);

    /// <summary>
    /// The caller's array is the buffer the driver fills with GPU handles, and count reports how
    /// many it wrote; EnumGpus reads handles from that same array after the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusGpu([In] IntPtr[] gpus, out int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusName(IntPtr gpu, IntPtr name); // NvAPI_ShortString array pointer

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusUInt(out uint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusStruct(IntPtr gpu, IntPtr data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusPtr(IntPtr gpu);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusFan(IntPtr gpu, out int rpm);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsCreate(out IntPtr session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsSession(IntPtr session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsProfile(IntPtr session, out IntPtr profile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsSessionProfile(IntPtr session, IntPtr profile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsGetSet(IntPtr session, IntPtr profile, ref NvDrsSetting setting);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsGet(IntPtr session, IntPtr profile, uint settingId, ref NvDrsSetting setting);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusThermal(IntPtr gpu, uint sensorIndex, IntPtr data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvDrsFindApp(IntPtr session, IntPtr appName, out IntPtr profile, IntPtr application);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvStatusDriver(out uint version, IntPtr branch);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvEnumDisplay(int thisEnum, out IntPtr display);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvGetDvc(IntPtr display, uint outputId, ref NvDvcInfo info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvSetDvc(IntPtr display, uint outputId, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvGetDvcEx(IntPtr display, uint outputId, ref NvDvcInfoEx info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvSetDvcEx(IntPtr display, uint outputId, ref NvDvcInfoEx info);

    // --- Public API ---

    public static bool Load()
    {
        // Once the query delegate is set, repeat calls return true without touching the library
        // again.
        if (_query != null) return true;
        try
        {
            // The path is built from the Windows system directory rather than left to the DLL
            // search order.
            var path = Path.Combine(Environment.SystemDirectory, "nvapi64.dll");
            // A failed load or a zero handle returns false, and the catch below keeps any
            // exception from escaping.
            if (!NativeLibrary.TryLoad(path, out _lib) || _lib == IntPtr.Zero) return false;
            // Every other entry point is reached through this one export, so without it nothing
            // can be resolved.
            if (!NativeLibrary.TryGetExport(_lib, "nvapi_QueryInterface", out var queryPtr)) return false;
            _query = Marshal.GetDelegateForFunctionPointer<QueryDelegate>(queryPtr);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Initialize and Unload take no arguments and return the raw status. Like the other methods
    /// without a try block, they throw InvalidOperationException if Load has not succeeded or the
    /// ID resolves to nothing.
    /// </summary>
    public static int Initialize() => Call<NvStatus>(0x0150E828).Invoke();
    public static int Unload() => Call<NvStatus>(0xD22BDD7E).Invoke();

    /// <summary>
    /// Turns a status code into driver text. It falls back to "NVAPI &lt;status&gt;" when the
    /// lookup throws or the read text is null, and the 64-byte buffer is freed on every path.
    /// </summary>
    public static string Error(int status)
    {
        var msg = Marshal.AllocHGlobal(64);
        try
        {
            Call<NvStatusErr>(0x6C2D048C).Invoke(status, msg);
            return Marshal.PtrToStringAnsi(msg) ?? $"NVAPI {status}";
        }
        catch { return $"NVAPI {status}"; }
        finally { Marshal.FreeHGlobal(msg); }
    }

    public static int EnumGpus(out IntPtr gpu)
    {
        // Only the first handle is returned. gpu is zero when the call fails or reports no GPUs,
        // so status 0 with count 0 gives IntPtr.Zero.
        var buf = new IntPtr[64];
        var r = Call<NvStatusGpu>(0xE5AC921F).Invoke(buf, out var count);
        gpu = r == 0 && count > 0 ? buf[0] : IntPtr.Zero;
        return r;
    }

    public static string GpuName(IntPtr gpu)
    {
        var buf = Marshal.AllocHGlobal(64);
        try
        {
            var r = Call<NvStatusName>(0xCEEE8E9F).Invoke(gpu, buf);
            // Any non-zero status, or a null string read, yields the fixed name "NVIDIA GPU".
            return r == 0 ? Marshal.PtrToStringAnsi(buf) ?? "NVIDIA GPU" : "NVIDIA GPU";
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public static int Driver(out uint version, out string branch)
    {
        var buf = Marshal.AllocHGlobal(64);
        try
        {
            var r = Call<NvStatusDriver>(0x2926AAAD).Invoke(out version, buf);
            // The branch text is read only on success and is otherwise empty, while version holds
            // whatever the native call wrote.
            branch = r == 0 ? Marshal.PtrToStringAnsi(buf) ?? "" : "";
            return r;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public static int Memory(IntPtr gpu, out uint dedicated)
    {
        dedicated = 0;
        var size = Marshal.SizeOf<NvMemoryInfo>();
        // Ver(size, 2) stamps revision 2 with the struct's 24-byte size, giving 0x20018. On
        // success, dedicated gets the first memory field, which is in KB according to the struct's
        // summary.
        var info = new NvMemoryInfo { version = Ver(size, 2) };
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(info, ptr, false);
            var r = Call<NvStatusStruct>(0x07F9B368).Invoke(gpu, ptr);
            if (r != 0) return r;
            info = Marshal.PtrToStructure<NvMemoryInfo>(ptr);
            dedicated = info.dedicatedVideoMemory;
            return 0;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    public static int Utilization(IntPtr gpu, out int percent)
    {
        percent = 0;
        var size = Marshal.SizeOf<NvPstates>();
        // Revision 1 with the 72-byte size gives the version word 0x10048.
        var p = new NvPstates { version = Ver(size, 1) };
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(p, ptr, false);
            var r = Call<NvStatusStruct>(0x60DED2ED).Invoke(gpu, ptr);
            if (r != 0) return r;
            p = Marshal.PtrToStructure<NvPstates>(ptr);
            percent = (int)p.percent0;
            // percent is taken from slot 0 even when that slot is not flagged present. In that
            // case the return value is -1, which tells a zero reading apart from an absent one.
            return p.present0 != 0 ? 0 : -1;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    public static int Temperature(IntPtr gpu, out int celsius)
    {
        celsius = 0;
        var size = Marshal.SizeOf<NvThermal>();
        // The struct goes in with count 1 and version word 0x20044, which is revision 2 with 68
        // bytes.
        var info = new NvThermal { version = Ver(size, 2), count = 1 };
        var infoPtr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(info, infoPtr, false);
            // Sensor index 0 is passed, and only the first sensor's current reading is copied out
            // below.
            var r = Call<NvStatusThermal>(0xE3640A56).Invoke(gpu, 0, infoPtr);
            if (r != 0) return r;
            info = Marshal.PtrToStructure<NvThermal>(infoPtr);
            celsius = info.current0;
            return 0;
        }
        finally { Marshal.FreeHGlobal(infoPtr); }
    }

    public static int Clock(IntPtr gpu, int domain, out int khz)
    {
        khz = 0;
        var size = Marshal.SizeOf<NvClocks>();
        var ci = new NvClocks { version = Ver(size, 2) };
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(ci, ptr, false);
            var r = Call<NvStatusStruct>(0xDCB616C3).Invoke(gpu, ptr);
            if (r != 0) return r;
            ci = Marshal.PtrToStructure<NvClocks>(ptr);
            // Domain 4 selects the memory clock. Every other value, not just 0, selects the
            // graphics clock, so domain 7 also returns graphicsKhz.
            khz = (int)(domain == 4 ? ci.memKhz : ci.graphicsKhz);
            // A zero frequency is reported as -1 even when the driver call succeeded.
            return khz > 0 ? 0 : -1;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    public static int Fan(IntPtr gpu, out int rpm)
    {
        rpm = 0;
        // Unlike the struct readers, this turns any exception, including an unloaded library or a
        // missing export, into -1 with rpm left at 0.
        try { return Call<NvStatusFan>(0x5F608315).Invoke(gpu, out rpm); }
        catch { return -1; }
    }

    /// <summary>
    /// The Drs wrappers pass session and profile handles straight through and do not catch, so
    /// resolution failures throw. Callers supply the order the settings API expects: create, load,
    /// edit, save, destroy.
    /// </summary>
    public static int DrsCreate(out IntPtr session) =>
        Call<NvDrsCreate>(0x0694D52E).Invoke(out session);
    public static int DrsDestroy(IntPtr session) => Call<NvDrsSession>(0xDAD9CFF8).Invoke(session);
    public static int DrsLoad(IntPtr session) => Call<NvDrsSession>(0x375DBD6B).Invoke(session);
    public static int DrsSave(IntPtr session) => Call<NvDrsSession>(0xFCBC7E14).Invoke(session);
    public static int DrsGlobal(IntPtr session, out IntPtr profile) =>
        Call<NvDrsProfile>(0x617BFF9F).Invoke(session, out profile);
    public static int DrsBase(IntPtr session, out IntPtr profile) =>
        Call<NvDrsProfile>(0xDA8466A0).Invoke(session, out profile);
    /// <summary>
    /// The setting ID is read from the struct and also passed as its own argument, so the struct
    /// must be built with NvDrsSetting.Create(id) before the call.
    /// </summary>
    public static int DrsGet(IntPtr session, IntPtr profile, ref NvDrsSetting setting) =>
        Call<NvDrsGet>(0x73BF8338).Invoke(session, profile, setting.settingId, ref setting);
    public static int DrsSet(IntPtr session, IntPtr profile, ref NvDrsSetting setting) =>
        Call<NvDrsGetSet>(0x577DD202).Invoke(session, profile, ref setting);
    public static int DrsRestoreProfile(IntPtr session, IntPtr profile) =>
        Call<NvDrsSessionProfile>(0xFA5F6134).Invoke(session, profile);
    /// <summary>
    /// Looks up the profile that holds an executable. The out parameter unused is always
    /// IntPtr.Zero, and the application record the driver fills is freed without being read.
    /// </summary>
    public static int DrsFindApp(IntPtr session, string exe, out IntPtr profile, out IntPtr unused)
    {
        unused = IntPtr.Zero;
        // The name is padded with nulls to 2048 UTF-16 characters before it is copied to unmanaged
        // memory. For example, "game.exe" becomes 8 characters followed by 2040 nulls, plus a
        // terminator.
        var name = Marshal.StringToHGlobalUni(exe.PadRight(2048, '\0'));
        // The driver fills a versioned NVDRS_APPLICATION (revision 1: 12 296 bytes).
        const int appSize = 12296;
        var app = Marshal.AllocHGlobal(appSize);
        try
        {
            // Copying a fresh byte array zeroes the whole record before the version is written, so
            // no leftover heap bytes reach the driver.
            Marshal.Copy(new byte[appSize], 0, app, appSize);
            // The version word at offset 0 is revision 1 with 12296 bytes, which is 0x13008.
            Marshal.WriteInt32(app, (int)Ver(appSize, 1));
            return Call<NvDrsFindApp>(0xEEE566B2).Invoke(session, name, out profile, app);
        }
        catch { profile = IntPtr.Zero; return -1; }
        finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(app); }
    }

    /// <summary>
    /// index selects which display handle to enumerate, and any exception yields -1 with a zero
    /// handle.
    /// </summary>
    public static int EnumDisplay(int index, out IntPtr display)
    {
        try { return Call<NvEnumDisplay>(0x9ABDD40D).Invoke(index, out display); }
        catch { display = IntPtr.Zero; return -1; }
    }

    public static int GetDvc(IntPtr display, ref NvDvcInfo info)
    {
        // The Dvc wrappers always pass output ID 0 and turn exceptions into -1. The info struct
        // passed in should come from its Create method so that its version word is set.
        try { return Call<NvGetDvc>(0x4085DE45).Invoke(display, 0, ref info); }
        catch { return -1; }
    }

    public static int SetDvc(IntPtr display, int level)
    {
        try { return Call<NvSetDvc>(0x172409B4).Invoke(display, 0, level); }
        catch { return -1; }
    }

    public static int GetDvcEx(IntPtr display, ref NvDvcInfoEx info)
    {
        try { return Call<NvGetDvcEx>(0x0E45002D).Invoke(display, 0, ref info); }
        catch { return -1; }
    }

    public static int SetDvcEx(IntPtr display, ref NvDvcInfoEx info)
    {
        try { return Call<NvSetDvcEx>(0x4A82C2B1).Invoke(display, 0, ref info); }
        catch { return -1; }
    }

    /// <summary>
    /// Holds delegates already resolved, keyed by function ID. Call fills it lazily, and nothing
    /// clears it, not even Unload.
    /// </summary>
    private static readonly Dictionary<uint, Delegate> Cache = new();

    /// <summary>
    /// Resolves each ID once. A cached delegate is returned without checking the query delegate;
    /// otherwise the ID goes to the query export, and a zero pointer throws with the ID in hex.
    /// </summary>
    private static T Call<T>(uint id) where T : Delegate
    {
        if (Cache.TryGetValue(id, out var cached))
            return (T)cached;
        if (_query == null) throw new InvalidOperationException("NVAPI not loaded.");
        var ptr = _query(id);
        if (ptr == IntPtr.Zero) throw new InvalidOperationException($"NVAPI 0x{id:X8} missing.");
        var del = Marshal.GetDelegateForFunctionPointer<T>(ptr);
        Cache[id] = del;
        return del;
    }

    /// <summary>
    /// Packs the revision into the high 16 bits and the byte size into the low 16, so Ver(16, 1) =
    /// 0x10010. Sizes must stay below 65536 or they spill into the revision bits.
    /// </summary>
    private static uint Ver(int size, int version) => (uint)((version << 16) | size);
}
