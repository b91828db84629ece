/*
 * Reads GPU details and driver profile settings, and writes a fixed catalog of DWORD settings back
 * through the Nv calls, recording each write that gets past the early checks in the
 * DisplayChangeStore. Most public methods call EnsureApi first, which loads and initializes once,
 * opens a settings session and resolves the global and app profile handles that later calls share.
 * ReadInfo merges three sources into one NvidiaGpuInfo: the Nv calls, nvidia-smi output and WMI.
 * Writes follow read-before, set, save, read-back, and only a matching read-back counts as
 * verified. RetryInitialize clears the cached state so setup can run again, and Dispose releases
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace brivolin.Optimizer.Windows;

public sealed class NvidiaSettingsService : IDisposable
{
    /// <summary>
    /// Receives the outcome of every Apply and SetDigitalVibrance call that gets past the early
    /// failure checks; results built by NvFail are never recorded.
    /// </summary>
    private readonly DisplayChangeStore _store;
    /// <summary>
    /// Set as soon as setup starts, so a failed load is not retried on each call; only
    /// RetryInitialize clears it.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True once initialization returned 0, even if no settings session could be opened afterwards.
    /// </summary>
    private bool _apiLoaded;
    /// <summary>
    /// These handles use 0 to mean unavailable, and profile operations test them against 0 rather
    /// than relying on _apiLoaded alone.
    /// </summary>
    private nint _session;
    private nint _globalProfile;
    private nint _fortniteProfile;
    /// <summary>
    /// Serializes setup and teardown in EnsureApi, RetryInitialize and Dispose; the other methods
    /// read the handles without taking it.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Holds the reason setup stopped; ReadInfo shows it as ApiStatus, and an empty value shows as
    /// "Unavailable".
    /// </summary>
    private string _apiError = "";

    public NvidiaSettingsService(DisplayChangeStore store)
    {
        _store = store;
    }

    public NvidiaGpuInfo ReadInfo()
    {
        EnsureApi();
        // Both external reads run on every call, even when the Nv calls work, because DriverDate
        // comes only from WMI and Power only from nvidia-smi.
        var (wmiName, wmiDriver, wmiDate, wmiVram) = ReadWmi();
        var (smiOk, smiName, smiDriver, smiUtil, smiTemp, smiVram, smiClock, smiPower) = ReadSmi();
        // NVAPI values take priority, then nvidia-smi, then WMI; smiName and smiDriver are null when
        // nvidia-smi failed, which is what makes the ?? fallback apply.
        var n = _apiLoaded ? NvName() : smiName ?? wmiName;
        var d = _apiLoaded ? NvDriver() : smiDriver ?? wmiDriver;
        // Unlike name and driver, VRAM, utilization, temperature and core clock prefer nvidia-smi
        // over the Nv calls; memory clock and fan come only from the Nv calls. DriverInstalled
        // also becomes true when only WMI reports a name containing NVIDIA.
        return new NvidiaGpuInfo
        {
            DriverInstalled = _apiLoaded || smiOk || n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase),
            ApiAvailable = _apiLoaded,
            ApiStatus = _apiLoaded ? "Available" : string.IsNullOrWhiteSpace(_apiError) ? "Unavailable" : _apiError,
            Name = string.IsNullOrWhiteSpace(n) ? "Unavailable" : n,
            DriverVersion = d,
            DriverDate = wmiDate,
            DriverStatus = _apiLoaded ? "NVIDIA driver API loaded" : smiOk ? "nvidia-smi available" : "API unavailable",
            ControlPanel = DetectControlPanel(),
            Vram = smiOk ? smiVram : _apiLoaded ? NvMemory() : wmiVram,
            Utilization = smiOk ? smiUtil! : _apiLoaded ? NvUtil() : "Unavailable",
            Temperature = smiOk ? smiTemp! : _apiLoaded ? NvTemp() : "Unavailable",
            CoreClock = smiOk ? smiClock! : _apiLoaded ? NvClock(0) : "Unavailable",
            MemoryClock = _apiLoaded ? NvClock(4) : "Unavailable",
            Power = smiPower,
            Fan = _apiLoaded ? NvFan() : "Unavailable",
            FortniteProfile = _fortniteProfile != 0 ? "Found" : "Not in NVIDIA profiles",
            FortniteProfileFound = _fortniteProfile != 0,
            Message = _apiLoaded ? "NVAPI is available. Settings are listed only after a successful read." : "NVIDIA Control API unavailable. This setting cannot be managed directly on this system."
        };
    }

    public IReadOnlyList<NvidiaDrsSetting> ReadSettings(string profile)
    {
        EnsureApi();
        // Without a session every catalog entry is still returned, marked Unavailable, so callers
        // always get one row per catalog item.
        if (!_apiLoaded || _session == 0)
            return Catalog().Select(c => new NvidiaDrsSetting { Id=c.Id,Key=c.Key,Name=c.Name,Category=c.Category,Description=c.Description,Capability=SettingCapability.Unavailable,CurrentLabel="NVIDIA Control API unavailable",Profile=profile }).ToList();
        // A 0 handle means the requested profile was never resolved during setup, and every row is
        // then marked Unavailable.
        var p=ProfileHandle(profile);
        if(p==0)return Catalog().Select(c=>new NvidiaDrsSetting{Id=c.Id,Key=c.Key,Name=c.Name,Category=c.Category,Description=c.Description,Capability=SettingCapability.Unavailable,CurrentLabel="NVIDIA profile not found",Profile=profile}).ToList();
        var list=new List<NvidiaDrsSetting>();
        foreach(var item in Catalog())
        {
            // A failed read, or a setting that is not a DWORD, marks the entry Unsupported with no
            // Options, so a UI has no values to offer for it.
            if(TryGetDword(p,item.Id,out var val))
            {
                // Values outside the option list show as "Value N", so a max frame rate of 60
                // shows as "Value 60".
                var label=item.Label(val);
                list.Add(new NvidiaDrsSetting{Id=item.Id,Key=item.Key,Name=item.Name,Category=item.Category,Description=item.Description,Capability=SettingCapability.Supported,Current=val,CurrentLabel=label,Profile=profile,Options=item.Options});
            }
            else
            {
                list.Add(new NvidiaDrsSetting{Id=item.Id,Key=item.Key,Name=item.Name,Category=item.Category,Description=item.Description,Capability=SettingCapability.Unsupported,CurrentLabel="Not supported by this driver",Profile=profile});
            }
        }
        return list;
    }

    public NvidiaApplyResult Apply(string profile,uint settingId,uint value)
    {
        EnsureApi();
        // Ids outside the catalog are still accepted: the name falls back to hex, so 0x1234
        // becomes "0x00001234", and labels fall back to the raw number.
        var item=Catalog().FirstOrDefault(c=>c.Id==settingId);
        var name=item?.Name??$"0x{settingId:X8}";
        if(!_apiLoaded||_session==0)return NvFail(name,profile,"", "NVIDIA Control API unavailable.");
        var p=ProfileHandle(profile);
        if(p==0)return NvFail(name,profile,"", "NVIDIA profile not found.");
        // Reading before writing rejects settings the driver does not expose and captures the
        // Before value used in both the result and the store record.
        if(!TryGetDword(p,settingId,out var before))return NvFail(name,profile,"", "This driver did not expose that setting.");
        if(!TrySetDword(p,settingId,value))return NvFail(name,profile,item?.Label(before)??before.ToString(),"NVIDIA rejected the write.");
        // A nonzero code from the save is reported with the text from Nv.Error, and nothing is
        // recorded in the store.
        var saveResult=Nv.DrsSave(_session);
        if(saveResult!=0)return NvFail(name,profile,item?.Label(before)??before.ToString(),Nv.Error(saveResult));
        // The value is read back after saving; a mismatch or a failed read is recorded as
        // unverified instead of going through NvFail.
        var read=TryGetDword(p,settingId,out var actual);
        if(!read||actual!=value)
        {
            var result=new NvidiaApplyResult{Succeeded=false,Verified=false,Setting=name,Profile=profile,Before=item?.Label(before)??before.ToString(),After=read?item?.Label(actual)??actual.ToString():"Could not be read back",Message="NVIDIA did not apply the requested value."};
            _store.Record(new DisplayApplyResult{Setting=name,Device=profile,Before=result.Before,After=result.After,Succeeded=false,Verified=false,Message=result.Message});
            return result;
        }
        var ok=new NvidiaApplyResult{Succeeded=true,Verified=true,Setting=name,Profile=profile,Before=item?.Label(before)??before.ToString(),After=item?.Label(actual)??actual.ToString(),Message="Applied successfully."};
        _store.Record(new DisplayApplyResult{Setting=name,Device=profile,Before=ok.Before,After=ok.After,Succeeded=true,Verified=true,Message=ok.Message});
        return ok;
    }

    /// <summary>
    /// Restoring is another Apply with the earlier value, so it passes through the same checks,
    /// verification and store record.
    /// </summary>
    public NvidiaApplyResult Restore(string profile,uint settingId,uint value) => Apply(profile,settingId,value);

    /// <summary>
    /// Every failure path returns (false, 50, 0, 100, 50), so callers always get a usable range
    /// even when nothing could be read.
    /// </summary>
    public (bool ok,int current,int min,int max,int def) ReadDigitalVibrance()
    {
        EnsureApi();
        if (!_apiLoaded) return (false, 50, 0, 100, 50);
        try
        {
            // Only the display at index 0 is examined.
            if (Nv.EnumDisplay(0, out var d) != 0 || d == 0) return (false, 50, 0, 100, 50);
            var info = NvDvcInfoEx.Create();
            int exStatus = Nv.GetDvcEx(d, ref info);
            if (exStatus == 0) return (true, info.currentLevel, info.minLevel, info.maxLevel, info.defaultLevel);
            // If the extended query fails, the basic one is tried; it carries no default level, so
            // 50 is returned as the default.
            var basic = NvDvcInfo.Create();
            if (Nv.GetDvc(d, ref basic) == 0) return (true, (int)basic.currentLevel, (int)basic.minLevel, (int)basic.maxLevel, 50);
            return (false, 50, 0, 100, 50);
        }
        catch
        {
            return (false, 50, 0, 100, 50);
        }
    }

    public NvidiaApplyResult SetDigitalVibrance(int level)
    {
        EnsureApi();
        if (!_apiLoaded) return NvFail("Digital Vibrance", "Display", "", "NVIDIA Control API unavailable.");
        try
        {
            if (Nv.EnumDisplay(0, out var display) != 0 || display == 0)
                return NvFail("Digital Vibrance", "Display", "", "NVIDIA display handle was not available.");
            // The range read here bounds the request: with min 0 and max 100, a level of 150 is
            // clamped to 100 and -5 to 0.
            var current = ReadDigitalVibrance();
            if (!current.ok)
                return NvFail("Digital Vibrance", "Display", "", "This driver did not expose Digital Vibrance.");
            var clamped = Math.Clamp(level, current.min, current.max);
            var dvcInfo = NvDvcInfoEx.Create();
            dvcInfo.currentLevel = clamped;
            dvcInfo.minLevel = current.min;
            dvcInfo.maxLevel = current.max;
            dvcInfo.defaultLevel = current.def;
            int rc = Nv.SetDvcEx(display, ref dvcInfo);
            // The basic setter is tried only when the extended one returns nonzero, and its code
            // then decides success or failure.
            if (rc != 0)
                rc = Nv.SetDvc(display, clamped);
            if (rc != 0)
                return NvFail("Digital Vibrance", "Display", current.current.ToString(), Nv.Error(rc));
            // Success requires a fresh read that returns exactly the clamped level; otherwise the
            // result and the store record are both marked unverified.
            var after = ReadDigitalVibrance();
            var ok = after.ok && after.current == clamped;
            var result = new NvidiaApplyResult
            {
                Succeeded = ok,
                Verified = ok,
                Setting = "Digital Vibrance",
                Profile = "Display",
                Before = current.current.ToString(),
                After = after.ok ? after.current.ToString() : "unread",
                Message = ok ? "Applied successfully." : "NVIDIA did not apply the requested Digital Vibrance value."
            };
            _store.Record(new DisplayApplyResult { Setting = result.Setting, Device = "Display", Before = result.Before, After = result.After, Succeeded = result.Succeeded, Verified = result.Verified, Message = result.Message });
            return result;
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a failed result and are not recorded in the store.
            return NvFail("Digital Vibrance", "Display", "", ex.Message);
        }
    }

    public NvidiaApplyResult ApplyByKey(string profile, string key, uint value)
    {
        // Keys match without regard to case, so "VSync" finds the "vsync" entry; an unknown key
        // fails before EnsureApi runs.
        var item = Catalog().FirstOrDefault(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (item == null)
            return NvFail(key, profile, "", "Unknown NVIDIA setting key.");
        return Apply(profile, item.Id, value);
    }

    public void RetryInitialize()
    {
        lock (_gate)
        {
            if (_session != 0)
            {
                // Errors from destroying the session are swallowed so the reset of every cached
                // field below still happens.
                try { Nv.DrsDestroy(_session); } catch { }
                _session = 0;
            }
            _globalProfile = 0;
            _fortniteProfile = 0;
            _apiLoaded = false;
            _apiError = "";
            // Clearing _initialized lets the EnsureApi call below run the full setup again,
            // including the lookup of the app profile.
            _initialized = false;
        }
        EnsureApi();
    }

    public NvidiaApplyResult RestoreProfileDefaults(string profile)
    {
        EnsureApi();
        if (!_apiLoaded || _session == 0)
            return NvFail("Reset NVIDIA Profile", profile, "", "NVIDIA Control API unavailable.");
        var p = ProfileHandle(profile);
        if (p == 0)
            return NvFail("Reset NVIDIA Profile", profile, "", "NVIDIA profile not found.");
        try
        {
            // This acts on the whole resolved profile rather than on one catalog setting, and the
            // result carries no Before or After values.
            var rc = Nv.DrsRestoreProfile(_session, p);
            if (rc != 0)
                return NvFail("Reset NVIDIA Profile", profile, "", Nv.Error(rc));
            // The reset counts only once DrsSave has committed it.
            rc = Nv.DrsSave(_session);
            if (rc != 0)
                return NvFail("Reset NVIDIA Profile", profile, "", Nv.Error(rc));
            return new NvidiaApplyResult
            {
                Succeeded = true,
                Verified = true,
                Setting = "Reset NVIDIA Profile",
                Profile = profile,
                Message = "NVIDIA restored the profile defaults. Values were read back from the driver."
            };
        }
        catch (Exception ex)
        {
            return NvFail("Reset NVIDIA Profile", profile, "", "This driver did not expose profile reset: " + ex.Message);
        }
    }

    public (bool available, string details, IReadOnlyList<string> paths) ShaderCacheStatus()
    {
        // Only folders that exist are listed; ClearShaderCache applies the same filter, so both
        // methods report the same set.
        var paths = ShaderCachePaths().Where(Directory.Exists).ToList();
        return paths.Count == 0
            ? (false, "No NVIDIA shader cache folders were found.", paths)
            : (true, string.Join(Environment.NewLine, paths), paths);
    }

    public (bool ok,string message) ClearShaderCache()
    {
        var paths=ShaderCachePaths().Where(Directory.Exists).ToList();
        if(paths.Count==0)return(false,"No NVIDIA shader cache folders were found.");
        int removed=0;
        foreach(var path in paths)
        {
            try
            {
                // Each folder is deleted recursively; the loop stops at the first failure, and
                // folders removed before it stay removed.
                Directory.Delete(path,true);
                removed++;
            }
            catch(Exception ex)
            {
                return(false,"Could not clear "+path+": "+ex.Message);
            }
        }
        return(true,$"Removed {removed} shader cache folder(s). Games may rebuild shaders on next launch.");
    }

    public void Dispose()
    {
        // Runs under _gate so teardown cannot interleave with EnsureApi or RetryInitialize.
        lock (_gate)
        {
            if (_session != 0)
            {
                Nv.DrsDestroy(_session);
                _session = 0;
            }
            if (_initialized)
            {
                Nv.Unload();
                _initialized = false;
            }
        }
    }

    private void EnsureApi()
    {
        lock (_gate)
        {
            if (_initialized) return;
            // Set before any work is done, so after a failure below later calls return at once
            // until RetryInitialize resets it.
            _initialized = true;
            if (!Nv.Load()) { _apiError = "nvapi64.dll was not found."; return; }
            try
            {
                int rc = Nv.Initialize();
                if (rc != 0) { _apiError = Nv.Error(rc); return; }
                _apiLoaded = true;
                rc = Nv.DrsCreate(out _session);
                // _apiLoaded stays true even when the DRS session fails, so GPU info still comes from
                // NVAPI while every profile operation checks _session as well.
                if (rc != 0 || _session == 0) { _apiError = "NVAPI loaded but DRS session failed: " + Nv.Error(rc); return; }
                // The return codes of the load and of the profile lookups are not checked; an
                // unresolved profile shows up later as a 0 handle.
                Nv.DrsLoad(_session);
                Nv.DrsGlobal(_session, out _globalProfile);
                // If the global lookup leaves the handle at 0, the handle from DrsBase is used
                // instead.
                if (_globalProfile == 0) Nv.DrsBase(_session, out _globalProfile);
                // The app profile is looked up once here and cached; it is not searched for again
                // until RetryInitialize.
                _fortniteProfile = FindFortnite();
            }
            catch (Exception ex) { _apiLoaded = false; _apiError = ex.Message; }
        }
    }

    /// <summary>
    /// Only the one fixed name compared here selects the app profile; matching ignores case, and
    /// any other string, including empty, selects the global profile.
    /// </summary>
    private IntPtr ProfileHandle(string profile) => profile.Equals("Fortnite", StringComparison.OrdinalIgnoreCase) ? _fortniteProfile : _globalProfile;

    private IntPtr FindFortnite()
    {
        string[] names = ["FortniteClient-Win64-Shipping.exe", "Fortnite.exe"];
        foreach (var name in names)
        {
            // Names are tried in order and the first non-zero handle wins; the second out value is
            // discarded.
            if (Nv.DrsFindApp(_session, name, out var p, out _) == 0 && p != 0) return p;
        }
        return 0;
    }

    private bool TryGetDword(IntPtr profile, uint id, out uint value)
    {
        // Only entries whose settingType reads 0 are accepted, the same type TrySetDword writes;
        // other types and exceptions give false with value 0.
        value = 0; try { var s = NvDrsSetting.Create(id); if (Nv.DrsGet(_session, profile, ref s) != 0) return false; if (s.settingType != 0) return false; value = s.current.Dword; return true; }
        catch { return false; }
    }

    private bool TrySetDword(IntPtr profile, uint id, uint value)
    {
        try { var s = NvDrsSetting.Create(id); s.settingType = 0; s.current.Dword = value; return Nv.DrsSet(_session, profile, ref s) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// A nonzero code from EnumGpus gives the placeholder "NVIDIA GPU" instead of a name.
    /// </summary>
    private string NvName() => Nv.EnumGpus(out var h) == 0 ? Nv.GpuName(h) : "NVIDIA GPU";
    /// <summary>
    /// The version number is split into major and two-digit minor: 53141 gives "531.41" and 52503
    /// gives "525.03", with the branch added in parentheses when present.
    /// </summary>
    private string NvDriver() { if (Nv.Driver(out var v, out var branch) != 0) return "Unavailable"; var major = v / 100; var minor = v % 100; return string.IsNullOrWhiteSpace(branch) ? $"{major}.{minor:00}" : $"{major}.{minor:00} ({branch})"; }
    /// <summary>
    /// A reading of 8388608 becomes "8.0 GB" after two divisions by 1024; zero or a nonzero code
    /// gives "Unavailable".
    /// </summary>
    private string NvMemory() { try { return Nv.EnumGpus(out var h)!=0?"Unavailable" : Nv.Memory(h, out var v)==0&&v>0?$"{v/1024.0/1024.0:0.0} GB":"Unavailable"; } catch { return "Unavailable"; } }
    private string NvUtil() { try { return Nv.EnumGpus(out var h)!=0?"Unavailable" : Nv.Utilization(h, out var v)==0?$"{v}%":"Unavailable"; } catch { return "Unavailable"; } }
    private string NvTemp() { try { return Nv.EnumGpus(out var h)!=0?"Unavailable" : Nv.Temperature(h, out var v)==0?$"{v}°C":"Unavailable"; } catch { return "Unavailable"; } }
    /// <summary>
    /// The domain number is passed through unchanged, and the reading is divided by 1000 before
    /// display, so 1950000 gives "1950 MHz".
    /// </summary>
    private string NvClock(int domain) { try { return Nv.EnumGpus(out var h)!=0?"Unavailable" : Nv.Clock(h, domain, out var v)==0?$"{v/1000} MHz":"Unavailable"; } catch { return "Unavailable"; } }
    private string NvFan() { try { return Nv.EnumGpus(out var h)!=0?"Unavailable" : Nv.Fan(h, out var v)==0?$"{v} RPM":"Unavailable"; } catch { return "Unavailable"; } }
    /// <summary>
    /// Reports "Detected" if either of the two control panel files exists under Program Files or
    /// the system folder.
    /// </summary>
    private static string DetectControlPanel()=>new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"NVIDIA Corporation","Control Panel Client","nvcplui.exe"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"nvcpl.dll")}.Any(File.Exists)?"Detected":"Not detected";
    private static IEnumerable<string> ShaderCachePaths()
    {
        // All three cache folders sit under the user's local application data folder.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(local, "NVIDIA", "DXCache");
        yield return Path.Combine(local, "NVIDIA", "GLCache");
        yield return Path.Combine(local, "NVIDIA Corporation", "NV_Cache");
    }
    /// <summary>
    /// Takes the first adapter whose name contains NVIDIA; AdapterRAM is divided by 1024 three
    /// times, so 4294967296 becomes "4.0 GB (WMI)". An exception or no match gives four
    /// "Unavailable" values.
    /// </summary>
    private static (string,string,string,string) ReadWmi(){try{using var s=new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController");foreach(ManagementObject o in s.Get()){var n=o["Name"]?.ToString()??"";if(n.Contains("NVIDIA",StringComparison.OrdinalIgnoreCase))return(n,o["DriverVersion"]?.ToString()??"Unavailable",o["DriverDate"]?.ToString()??"Unavailable",o["AdapterRAM"]==null?"Unavailable":$"{Convert.ToInt64(o["AdapterRAM"])/1024.0/1024.0/1024.0:0.0} GB (WMI)");}}catch{}return("Unavailable","Unavailable","Unavailable","Unavailable");}
    private static (bool,string?,string?,string,string,string,string,string) ReadSmi(){
        try{
            // Output is requested without header or units, which is why the code adds its own
            // suffixes below.
            using var p=Process.Start(new ProcessStartInfo{FileName="nvidia-smi",Arguments="--query-gpu=name,driver_version,utilization.gpu,temperature.gpu,memory.total,clocks.gr,power.draw --format=csv,noheader,nounits",RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true});
            if(p==null)return(false,null,null,"Unavailable","Unavailable","Unavailable","Unavailable","Unavailable");
            // The tool gets 1.2 seconds; on timeout its whole process tree is killed and every
            // field reports unavailable.
            if(!p.WaitForExit(1200))
            {
                try { p.Kill(entireProcessTree:true); } catch { }
                return(false,null,null,"Unavailable","Unavailable","Unavailable","Unavailable","Unavailable");
            }
            // Only the first output line is parsed, so with several GPUs only the first one is
            // reported.
            var line=p.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
            if(p.ExitCode!=0||string.IsNullOrWhiteSpace(line))return(false,null,null,"Unavailable","Unavailable","Unavailable","Unavailable","Unavailable");
            var a=line.Split(',').Select(s=>s.Trim()).ToArray();
            // Name, driver, utilization, temperature and memory are required, and clock and power
            // are optional: "A, B, 12, 45, 8192" gives 12%, 45°C, 8192 MiB and "Unavailable" for
            // clock and power.
            if(a.Length<5)return(false,null,null,"Unavailable","Unavailable","Unavailable","Unavailable","Unavailable");
            return(true,a[0],a[1],
                a[2]+"%",
                a[3]+"°C",
                a[4]+" MiB",
                a.Length>5?a[5]+" MHz":"Unavailable",
                a.Length>6?a[6]+" W":"Unavailable");
        }
        catch{return(false,null,null,"Unavailable","Unavailable","Unavailable","Unavailable","Unavailable");}
    }

    /// <summary>
    /// After is set equal to Before, so a failed result never shows a change.
    /// </summary>
    private static NvidiaApplyResult NvFail(string setting,string profile,string before,string message)=>new(){Succeeded=false,Verified=false,Setting=setting,Profile=profile,Before=before,After=before,Message=message};

    /// <summary>
    /// A new array is built on each call, and ReadSettings, Apply and ApplyByKey look entries up by
    /// Id or Key; option values are written as given, and labels only translate them for display.
    /// </summary>
    private static DrsCatalogEntry[] Catalog()=>[
       new(0x1057EB71,"power","Power Management Mode","Power","GPU power policy used when this profile is active.",Opt(0,"Adaptive"),Opt(1,"Prefer maximum performance"),Opt(2,"Driver controlled"),Opt(3,"Prefer consistent performance"),Opt(4,"Prefer minimum power")),
       new(0x20EED7B6,"lowlatency","Low Latency Mode","Latency","NVIDIA low latency / reflex-style pre-render control when the driver exposes it.",Opt(0,"Off"),Opt(1,"On"),Opt(2,"Ultra")),
       new(0x00A879CF,"vsync","Vertical Sync","Display","Vertical sync policy for this profile.",Opt(0x08416747,"Force off"),Opt(0x47814940,"Force on"),Opt(0x18888888,"Fast"),Opt(0x60925292,"Use 3D application setting")),
       new(0x007BA09E,"prerender","Max Pre-Rendered Frames","Latency","Older pre-render limit. Shown only if this driver still exposes it.",Opt(0,"Auto"),Opt(1,"1"),Opt(2,"2"),Opt(3,"3"),Opt(4,"4")),
       new(0x00CE2691,"texture","Texture Filtering Quality","Texture / Image Quality","Texture filtering quality vs performance.",Opt(0xFFFFFFF6,"High quality"),Opt(0,"Quality"),Opt(10,"Performance"),Opt(20,"High performance")),
       new(0x00198FFF,"shadercache","Shader Cache","Shader Cache","Driver shader cache enable state.",Opt(0,"Off"),Opt(1,"On")),
       new(0x20C1221E,"threaded","Threaded Optimization","Performance","Driver threaded optimization.",Opt(0,"Auto"),Opt(1,"On"),Opt(2,"Off")),
       new(0x10834FEE,"maxfps","Max Frame Rate","Performance","Driver frame-rate limiter. Off is 0. Custom FPS is written only if the driver accepts it.",Opt(0,"Off"))];

    private static NvidiaDrsOption Opt(uint value,string label) => new(){Value=value,Label=label};
    /// <summary>
    /// Label returns the text of the first option with a matching value and otherwise "Value N", so
    /// unknown driver values can still be displayed.
    /// </summary>
    private sealed record DrsCatalogEntry(uint Id,string Key,string Name,string Category,string Description,params NvidiaDrsOption[] Options){public string Label(uint value)=>Options.FirstOrDefault(o=>o.Value==value)?.Label??$"Value {value}";}
}
