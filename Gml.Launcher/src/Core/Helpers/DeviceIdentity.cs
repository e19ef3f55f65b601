/*
 * Produces a device identifier that stays stable across launches by combining a random
 * per-installation secret with an optional hardware anchor. Id loads lazily: Load locks a state
 * file in the local profile, reads and validates it, and asks a probe for a system UUID. It
 * creates or updates the state and writes it atomically, then hashes the state into the returned
 * ID. ProbeSystem reads the platform's machine UUID, and NormalizeSystemId discards unusable
 * values. HwidHelper separately cleans and validates free-form hardware ID strings.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Runtime.InteropServices;using System.Runtime.Versioning;using Microsoft.Win32;
namespace Gml.Launcher.Core.Helpers;
/// <summary>Persistent ObvoTia device identifier stored only in the local profile directory.</summary>
public sealed class DeviceIdentity
{
    public const string Prefix="BLAZE-V2-";
    /// <summary>
    /// _probe can be replaced through the constructor, for example to feed a fixed anchor. _id
    /// caches the result of Load.
    /// </summary>
    readonly string _path;readonly Func<(string Kind,string Value)?>_probe;readonly Lazy<string>_id;
    const string IOKit="/System/Library/Frameworks/IOKit.framework/IOKit",CoreFoundation="/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// ExecutionAndPublication makes Load run at most once per instance, even when threads read Id
    /// at the same time. The path defaults to device-identity-v2.json under
    /// LocalApplicationData/ObvoTia.
    /// </summary>
    public DeviceIdentity(string? path=null, Func<(string Kind,string Value)?>?probe=null){_path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObvoTia","device-identity-v2.json");_probe=probe??ProbeSystem;_id=new(Load,LazyThreadSafetyMode.ExecutionAndPublication);}
    public string Id=>_id.Value;
    /// <summary>
    /// Returns the GUID as 32 uppercase hex digits without separators, or null. For example,
    /// "01234567-89ab-cdef-0123-456789abcdef" becomes "0123456789ABCDEF0123456789ABCDEF".
    /// Unparseable input, the empty GUID, a value made of one repeated character, and the single
    /// listed value are all rejected.
    /// </summary>
    public static string? NormalizeSystemId(string? value){if(!Guid.TryParse(value?.Trim(),out var g)||g==Guid.Empty)return null;var s=g.ToString("N").ToUpperInvariant();return s.Distinct().Count()==1||s=="123456781234123412341234567890AB"?null:s;}
    /// <summary>
    /// The .lock file is held for the whole read-modify-write, which serialises processes sharing
    /// the path. A file holding the JSON literal null also fails validation. A new state gets 32
    /// random bytes, which is 64 hex characters. The anchor hash is refreshed only when the kind
    /// detected now equals the stored kind. Because the final hash includes AnchorHash, that
    /// refresh changes Id. The temp file is restricted to the owner and flushed to disk before Move
    /// replaces the target. The result is the prefix plus 64 hex characters.
    /// </summary>
    string Load(){Directory.CreateDirectory(Path.GetDirectoryName(_path)!);using var _=AcquireLock(_path+".lock");var existed=File.Exists(_path);IdentityState? state;try{state=existed?JsonSerializer.Deserialize<IdentityState>(File.ReadAllText(_path)):null;}catch(JsonException ex){throw new InvalidOperationException("Повреждён файл идентификатора устройства.",ex);}if(existed&&(state is not{Version:2,InstallationId.Length:64}||!state.InstallationId.All(Uri.IsHexDigit)||string.IsNullOrWhiteSpace(state.AnchorKind)||state.AnchorHash is not null&&(state.AnchorHash.Length!=64||!state.AnchorHash.All(Uri.IsHexDigit))))throw new InvalidOperationException("Повреждён файл идентификатора устройства. Восстановите его из резервной копии.");(string Kind,string Value)? detected;try{detected=_probe();}catch{detected=null;}var anchor=NormalizeSystemId(detected?.Value);var anchorHash=anchor is null?null:Hash($"ObvoTia:anchor:v2\n{detected!.Value.Kind}\n{anchor}");var changed=false;if(state is null){state=new IdentityState{InstallationId=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),AnchorKind=anchor is null?"installation":detected!.Value.Kind,AnchorHash=anchorHash};changed=true;}else if(anchorHash is not null&&state.AnchorKind==detected!.Value.Kind&&state.AnchorHash!=anchorHash){state.AnchorHash=anchorHash;changed=true;}if(changed){var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(!OperatingSystem.IsWindows())File.SetUnixFileMode(temp,UnixFileMode.UserRead|UnixFileMode.UserWrite);JsonSerializer.Serialize(stream,state);stream.Flush(true);}File.Move(temp,_path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}return Prefix+Hash($"ObvoTia:device:v2\n{state.InstallationId}\n{state.AnchorKind}\n{state.AnchorHash??""}");}
    /// <summary>
    /// Retries while another holder keeps the lock. The filter lets the IOException from attempt
    /// 101 escape, after about two seconds of 20 ms sleeps. The lock file itself is left on disk.
    /// </summary>
    static FileStream AcquireLock(string path){for(var i=0;;i++){try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException) when(i<100){Thread.Sleep(20);}}}
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    [DllImport(IOKit)]static extern nint IOServiceMatching(string name);[DllImport(IOKit)]static extern uint IOServiceGetMatchingService(uint port,nint matching);[DllImport(IOKit)]static extern nint IORegistryEntryCreateCFProperty(uint entry,nint key,nint allocator,uint options);[DllImport(IOKit)]static extern int IOObjectRelease(uint entry);[DllImport(CoreFoundation)]static extern nint CFStringCreateWithCString(nint allocator,string text,uint encoding);[DllImport(CoreFoundation)][return:MarshalAs(UnmanagedType.I1)]static extern bool CFStringGetCString(nint value,[Out]byte[]buffer,nint size,uint encoding);[DllImport(CoreFoundation)]static extern nuint CFGetTypeID(nint value);[DllImport(CoreFoundation)]static extern nuint CFStringGetTypeID();[DllImport(CoreFoundation)]static extern void CFRelease(nint value);
    /// <summary>
    /// Returns the first usable normalized UUID and a kind label naming its source, or null. On
    /// macOS it reads IOPlatformUUID from the platform expert service, requires a CFString, and
    /// releases every handle in finally. On Linux it tries the DMI product UUID, then both
    /// machine-id files. The 32-digit machine-id format parses as a GUID after trimming. Only I/O
    /// and access errors are skipped there.
    /// </summary>
    public static (string Kind,string Value)? ProbeSystem(){
        // WMI is tried first with a five-second timeout. The registry MachineGuid from the 64-bit
        // view is the fallback, and any exception in either step is ignored.
        if(OperatingSystem.IsWindows()){try{using var searcher=new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");searcher.Options.Timeout=TimeSpan.FromSeconds(5);using var results=searcher.Get();foreach(System.Management.ManagementObject row in results){using(row){var id=NormalizeSystemId(row["UUID"]?.ToString());if(id is not null)return("windows-system-uuid",id);}}}catch{}try{using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var crypt=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");var id=NormalizeSystemId(crypt?.GetValue("MachineGuid")?.ToString());if(id is not null)return("windows-machine-guid",id);}catch{}}
        else if(OperatingSystem.IsMacOS()){var service=IOServiceGetMatchingService(0,IOServiceMatching("IOPlatformExpertDevice"));if(service==0)return null;nint key=0,value=0;try{key=CFStringCreateWithCString(0,"IOPlatformUUID",0x08000100);value=IORegistryEntryCreateCFProperty(service,key,0,0);if(value==0||CFGetTypeID(value)!=CFStringGetTypeID())return null;var buffer=new byte[256];if(!CFStringGetCString(value,buffer,buffer.Length,0x08000100))return null;var id=NormalizeSystemId(Encoding.UTF8.GetString(buffer).TrimEnd('\0'));return id is null?null:("macos-platform-uuid",id);}finally{if(value!=0)CFRelease(value);if(key!=0)CFRelease(key);IOObjectRelease(service);}}
        else if(OperatingSystem.IsLinux()){foreach(var candidate in new[]{("linux-product-uuid","/sys/class/dmi/id/product_uuid"),("linux-machine-id","/etc/machine-id"),("linux-machine-id","/var/lib/dbus/machine-id")}){try{var id=NormalizeSystemId(File.ReadAllText(candidate.Item2));if(id is not null)return(candidate.Item1,id);}catch(IOException){}catch(UnauthorizedAccessException){}}}
        // Reached on other platforms or when no source gave a usable value.
        return null;}
    /// <summary>
    /// Serialized state. Load rejects any Version other than 2.
    /// </summary>
    public sealed class IdentityState{public int Version{get;set;}=2;public string InstallationId{get;set;}="";public string AnchorKind{get;set;}="installation";public string? AnchorHash{get;set;}}
}
public static partial class HwidHelper
{
    /// <summary>
    /// Bounds after cleaning. Longer input is truncated, shorter input is discarded.
    /// </summary>
    const int MinLength=8,MaxLength=128;

    /// <summary>
    /// The placeholder pattern must match the whole string, so "00000000" is rejected but
    /// "0000-0000" is not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Z0-9\-_:]+$")]private static partial System.Text.RegularExpressions.Regex ValidHwidPattern();[System.Text.RegularExpressions.GeneratedRegex(@"[^A-Z0-9\-_:]")]private static partial System.Text.RegularExpressions.Regex InvalidHwidChars();[System.Text.RegularExpressions.GeneratedRegex(@"^(UNKNOWN|NOTFOUND|DEFAULTSTRING|OEM|TOBEFILLEDBYOEM|SYSTEMSERIALNUMBER|NONE|NULL|0+)$")]private static partial System.Text.RegularExpressions.Regex PlaceholderHwidPattern();
    /// <summary>
    /// Returns the cleaned ID or string.Empty when nothing usable remains. For example, "{To Be
    /// Filled By O.E.M.}" cleans to "TOBEFILLEDBYOEM", which has 15 characters but is a
    /// placeholder, so the result is empty.
    /// </summary>
    public static string Normalize(string? rawId)
    {
        if(string.IsNullOrWhiteSpace(rawId)) return string.Empty;
        var cleaned=rawId.Trim().ToUpperInvariant().Replace(" ",string.Empty,StringComparison.Ordinal).Replace("{",string.Empty,StringComparison.Ordinal).Replace("}",string.Empty,StringComparison.Ordinal).Replace(".",string.Empty,StringComparison.Ordinal).Replace("/",string.Empty,StringComparison.Ordinal).Replace("\\",string.Empty,StringComparison.Ordinal);
        // Drops every character outside A–Z, digits, '-', '_' and ':' that survived the explicit
        // removals.
        cleaned=InvalidHwidChars().Replace(cleaned,string.Empty);
        if(cleaned.Length<MinLength)return string.Empty;
        // Truncating before IsValid means overlong input can still pass the length check.
        if(cleaned.Length>MaxLength)cleaned=cleaned[..MaxLength];
        if(!IsValid(cleaned))return string.Empty;
        return cleaned;
    }

    /// <summary>
    /// Expects already-uppercase input, because lowercase letters fail the pattern.
    /// </summary>
    public static bool IsValid(string? hwid)
    {
        if(string.IsNullOrWhiteSpace(hwid))return false;
        var length=hwid.Length;
        if(length<MinLength||length>MaxLength)return false;
        if(!ValidHwidPattern().IsMatch(hwid))return false;
        return !PlaceholderHwidPattern().IsMatch(hwid);
    }
}
