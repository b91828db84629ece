using System.Runtime.InteropServices;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Unicode layout and field order must match the native setting record, since Get and Set pass it
/// by reference.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NvDrsSetting
{
    public uint version;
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
        // Revision 1 with the marshalled size; a size change from editing fields alters the
        // version the driver checks.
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
    /// <summary>
    /// Callers must start from Create so the version word is set before GetDvc.
    /// </summary>
    public static NvDvcInfo Create()
    {
        var size = Marshal.SizeOf<NvDvcInfo>();
        return new NvDvcInfo { version = (uint)((1 << 16) | size) };
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct NvDvcInfoEx
{
    public uint version;
    /// <summary>
    /// Levels are signed here, unlike NvDvcInfo, so a negative level can be carried through
    /// SetDvcEx.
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
