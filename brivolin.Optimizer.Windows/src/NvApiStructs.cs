/*
 * Declares the fixed-layout structs that Nv marshals to and from the driver. Each versioned struct
 * starts with a version word that packs its revision above its own byte size, and the Create
 * methods build that word the same way Nv.Ver does. Explicit layouts declare a full size but map
 * only the offsets Nv reads, leaving the remaining bytes unnamed.
 */
using System.Runtime.InteropServices;

namespace brivolin.Optimizer.Windows;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NvDrsSetting
{
    public uint version;
    /// <summary>
    /// The Unicode charset makes the name 2048 UTF-16 characters, or 4096 bytes. With the two
    /// 4100-byte unions, the struct marshals to 12320 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
    public string settingName;
    public uint settingId;
    public uint settingType;
    public uint settingLocation;
    public uint isCurrentPredefined;
    public uint isPredefinedValid;
    public NvDrsUnion predefined;
    public NvDrsUnion current;
    public static NvDrsSetting Create(uint id)
    {
        var size = Marshal.SizeOf<NvDrsSetting>();
        // Create yields revision 1 with version 0x13020 for that 12320-byte size and sets only the
        // ID, leaving the other fields zero.
        return new NvDrsSetting { version = (uint)((1 << 16) | size), settingId = id };
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct NvDvcInfo
{
    public uint version;
    public uint currentLevel;
    public uint minLevel;
    public uint maxLevel;
    public static NvDvcInfo Create()
    {
        var size = Marshal.SizeOf<NvDvcInfo>();
        // Four uints make 16 bytes, so the version word is 0x10010.
        return new NvDvcInfo { version = (uint)((1 << 16) | size) };
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct NvDvcInfoEx
{
    public uint version;
    /// <summary>
    /// The levels are signed here, unlike in NvDvcInfo, and defaultLevel brings the size to 20
    /// bytes, giving version 0x10014.
    /// </summary>
    public int currentLevel;
    public int minLevel;
    public int maxLevel;
    public int defaultLevel;
    public static NvDvcInfoEx Create()
    {
        var size = Marshal.SizeOf<NvDvcInfoEx>();
        return new NvDvcInfoEx { version = (uint)((1 << 16) | size) };
    }
}

/// <summary>NVDRS setting value: a DWORD, a 4096-byte binary or a 2048-character string.</summary>
[StructLayout(LayoutKind.Explicit, Size = 4100)]
internal struct NvDrsUnion
{
    /// <summary>
    /// Only the DWORD view is mapped; binary and string values would sit in the rest of the 4100
    /// bytes, which this code never reads.
    /// </summary>
    [FieldOffset(0)] public uint Dword;
}

/// <summary>NV_DISPLAY_DRIVER_MEMORY_INFO revision 2 (sizes in KB).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NvMemoryInfo
{
    public uint version;
    public uint dedicatedVideoMemory;
    public uint availableDedicatedVideoMemory;
    public uint systemVideoMemory;
    public uint sharedSystemMemory;
    public uint curAvailableDedicatedVideoMemory;
}

/// <summary>NV_GPU_DYNAMIC_PSTATES_INFO_EX revision 1; slot 0 is the GPU domain.</summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal struct NvPstates
{
    [FieldOffset(0)] public uint version;
    [FieldOffset(4)] public uint flags;
    /// <summary>
    /// These are slot 0's present flag and percentage. The other slots fill bytes 16 to 71 and are
    /// not mapped.
    /// </summary>
    [FieldOffset(8)] public uint present0;
    [FieldOffset(12)] public uint percent0;
}

/// <summary>NV_GPU_THERMAL_SETTINGS revision 2: three sensors of five ints each.</summary>
[StructLayout(LayoutKind.Explicit, Size = 68)]
internal struct NvThermal
{
    [FieldOffset(0)] public uint version;
    [FieldOffset(4)] public uint count;
    /// <summary>
    /// Sensor 0 spans offsets 8 to 27 as five ints, and offset 20 is its fourth int, read as the
    /// current temperature.
    /// </summary>
    [FieldOffset(20)] public int current0;
}

/// <summary>NV_GPU_CLOCK_FREQUENCIES revision 2: 32 domains of {present, kHz}; 0 graphics, 4 memory.</summary>
[StructLayout(LayoutKind.Explicit, Size = 264)]
internal struct NvClocks
{
    [FieldOffset(0)] public uint version;
    [FieldOffset(4)] public uint clockType;
    /// <summary>
    /// Domain n sits at 8 + n*8 as {present, kHz}, so domain 0's kHz is at offset 12 and domain 4's
    /// is at 8 + 32 + 4 = 44.
    /// </summary>
    [FieldOffset(12)] public uint graphicsKhz;
    [FieldOffset(44)] public uint memKhz;
}
