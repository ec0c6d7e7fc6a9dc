/*
 * Exposes Windows desktop actions as named plugin functions: arranging top-level windows, emptying
 * the recycle bin, showing the desktop by a simulated Win+D, and locking the session. Each
 * function returns its outcome as the string "true" or "false". Every one checks
 * OperatingSystem.IsWindows before any native call, so on other systems all report "false" without
 * touching user32 or shell32. The legacy "windows" function takes a word and routes it to the same
 * arrangement helper that the three dedicated functions use.
 */
using DesktopMascot.Plugins.Abstractions;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopMascot.Plugin.Desktop;

public sealed class DesktopPlugin : IMascotPlugin
{
    [DllImport("user32.dll")]
    private static extern ushort CascadeWindows(nint parent, uint flags, nint rect, uint count, nint[]? kids);
    [DllImport("user32.dll")]
    private static extern ushort TileWindows(nint parent, uint flags, nint rect, uint count, nint[]? kids);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);
    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);

    public string Name => "desktop";
    public string DisplayName => "デスクトップ操作";
    public Version Version => new(1, 0);
    public PluginPermissions RequiredPermissions => PluginPermissions.DesktopWrite;
    /// <summary>
    /// The list is built anew on each read. The cascade and tile entries differ only in the mode
    /// value and tile flag they pass to Arrange.
    /// </summary>
    public IReadOnlyList<PluginFunction> Functions => [
        F("cascadeWindows", "ウィンドウを重ねて配置", _ => Arrange(0)),
        F("tileVertical", "ウィンドウを左右に並べる", _ => Arrange(0, true)),
        F("tileHorizontal", "ウィンドウを上下に並べる", _ => Arrange(1, true)),
        new PluginFunction("emptyRecycleBin", "ごみ箱を空にする", null, false,
            EmptyRecycleBinAsync, true),
        F("showDesktop", "デスクトップを表示", _ => ShowDesktop()),
        new PluginFunction("lockWorkstation", "Windows をロックする", null, false,
            LockAsync, true),
        new PluginFunction("windows", "旧互換のウィンドウ整列", null, false,
            LegacyWindowsAsync, false)];
    /// <summary>
    /// Turns a bool result into "true" or "false".
    /// </summary>
    static PluginFunction F(string name, string description, Func<string, bool> action)
        => new(name,description,null,false,(p,_)=>Task.FromResult(action(p).ToString().ToLowerInvariant()),false);
    /// <summary>
    /// With parent 0, a count of 0 and a null array, the call acts on all top-level windows of the
    /// desktop. The API returns how many windows it arranged, so true means at least one moved.
    /// Because &amp;&amp; short-circuits, the native call never runs off Windows.
    /// </summary>
    static bool Arrange(uint mode, bool tile = false)
        => OperatingSystem.IsWindows() && (tile ? TileWindows(0,mode,0,0,null) : CascadeWindows(0,mode,0,0,null)) != 0;
    /// <summary>
    /// A zero HRESULT means success, and a null root empties the recycle bin on every drive.
    /// </summary>
    static Task<string> EmptyRecycleBinAsync(string p, CancellationToken ct)
        => Task.FromResult(OperatingSystem.IsWindows() && SHEmptyRecycleBin(0, null, 0x7) == 0 ? "true" : "false");
    static bool ShowDesktop()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Sends Win+D as Win down, D down, D up, Win up (0x5B is the left Windows key, flag 2 is
        // key-up). The order must hold, or Windows stays held down. Nothing confirms the effect,
        // so this always reports true on Windows.
        keybd_event(0x5B,0,0,0);keybd_event(0x44,0,0,0);keybd_event(0x44,0,2,0);keybd_event(0x5B,0,2,0);
        return true;
    }
    /// <summary>
    /// LockWorkStation only starts the lock, so "true" means the request was accepted, not that the
    /// screen is already locked.
    /// </summary>
    static Task<string> LockAsync(string p, CancellationToken ct)
        => Task.FromResult((OperatingSystem.IsWindows() && LockWorkStation()).ToString().ToLowerInvariant());
    static Task<string> LegacyWindowsAsync(string mode, CancellationToken ct)
    {
        // Matching ignores case and surrounding spaces. Any other word yields "false".
        bool result = mode.Trim().ToLowerInvariant() switch
        {
            "cascade" => Arrange(0),
            "vertical" => Arrange(0, true),
            "horizontal" => Arrange(1, true),
            _ => false
        };
        return Task.FromResult(result.ToString().ToLowerInvariant());
    }
    /// <summary>
    /// The plugin keeps no state, so initialisation and disposal have nothing to do.
    /// </summary>
    public Task InitializeAsync(IPluginContext context, CancellationToken ct) => Task.CompletedTask;
    public Task DisposeAsync() => Task.CompletedTask;
}
