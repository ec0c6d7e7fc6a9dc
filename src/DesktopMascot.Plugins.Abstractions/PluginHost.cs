/*
 * Loads plugins, one per subdirectory under a root. For each, it reads plugin.json, loads the
 * single IMascotPlugin implementation into its own collectible load context, checks the name and
 * permissions against the manifest, asks the context for consent and then initializes the plugin.
 * Successful plugins are kept with their load context so DisposeAsync can release them in reverse
 * load order. An error in one directory is recorded in Failures rather than thrown, so the
 * remaining directories still load.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.Loader;

namespace DesktopMascot.Plugins.Abstractions;

public sealed class PluginHost : IAsyncDisposable
{
  Func<PluginManifest, string, IPluginContext> _contextFactory;
  /// <summary>
  /// Pairs each plugin with its load context so both are released together; list order is load
  /// order.
  /// </summary>
  readonly List<(LoadedPlugin Plugin,PluginLoadContext Load)> _loaded=new();
  public PluginHost(Func<PluginManifest,string,IPluginContext> contextFactory){_contextFactory=contextFactory;Failures=new();}
  public IReadOnlyList<LoadedPlugin> Plugins=>_loaded.Select(x=>x.Plugin).ToArray();
  public List<PluginLoadFailure> Failures{get;}
  /// <summary>
  /// Directories load one at a time, and a missing root yields no plugins.
  /// </summary>
  public async Task LoadAllAsync(string root,CancellationToken ct=default){ if(!Directory.Exists(root))return;foreach(var dir in Directory.EnumerateDirectories(root)) await LoadOneSafeAsync(dir,ct); }
  public PluginFunction? FindFunction(string plugin,string function)=>this.Plugins.FirstOrDefault(x=>x.Instance.Name.Equals(plugin,StringComparison.OrdinalIgnoreCase))?.Instance.Functions.FirstOrDefault(x=>x.Name.Equals(function,StringComparison.OrdinalIgnoreCase));
  /// <summary>
  /// GetFullPath resolves "..", so an Assembly value such as "../x.dll" lands outside baseDir and
  /// is rejected; the trailing separator stops a sibling folder like "plugA2" from passing as
  /// "plugA". Bits the instance asks for that the manifest lacks fail the check, e.g. instance 6
  /// with manifest 2 leaves 4. Any failure once the load context exists unloads it and rethrows,
  /// and the outer catch records the error.
  /// </summary>
  async Task LoadOneSafeAsync(string directory,CancellationToken ct){ try{ var manifestPath=Path.Combine(directory,"plugin.json"); var options=new JsonSerializerOptions(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true}; options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()); var manifest=JsonSerializer.Deserialize<PluginManifest>(await File.ReadAllTextAsync(manifestPath,ct),options)??throw new InvalidDataException("plugin.json が空です"); if(!manifest.Enabled)return; var baseDir=Path.GetFullPath(directory)+Path.DirectorySeparatorChar; var dllPath=Path.GetFullPath(Path.Combine(directory,manifest.Assembly)); if(!dllPath.StartsWith(baseDir,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("プラグイン DLL がディレクトリ外を指しています"); var loadContext=new PluginLoadContext(dllPath); try{var types=loadContext.LoadFromAssemblyPath(dllPath).GetTypes().Where(x=>typeof(IMascotPlugin).IsAssignableFrom(x)&&x is { IsAbstract:false,IsInterface:false}).ToArray(); if(types.Length!=1)throw new InvalidDataException("IMascotPlugin の実装は 1 個必要です"); var instance=(IMascotPlugin)Activator.CreateInstance(types[0])!; if(!instance.Name.Equals(manifest.Name,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("plugin.json と実装の名前が一致しません"); if((instance.RequiredPermissions & ~manifest.RequiredPermissions)!=0)throw new InvalidDataException("実装が manifest 未記載の権限を要求しています"); var context=_contextFactory(manifest,directory); if(!await context.RequestPermissionAsync(manifest.RequiredPermissions,instance.DisplayName+" の読み込み",ct))throw new UnauthorizedAccessException("プラグイン権限が許可されませんでした"); await instance.InitializeAsync(context,ct); _loaded.Add((new(instance,manifest,directory),loadContext)); }catch{loadContext.Unload();throw;}}catch(Exception ex){Failures.Add(new(directory,ex.Message,ex));} }
  /// <summary>
  /// Errors from a plugin's DisposeAsync are swallowed so its load context is still unloaded.
  /// </summary>
  public async ValueTask DisposeAsync(){foreach(var item in _loaded.AsEnumerable().Reverse()){try{await item.Plugin.Instance.DisposeAsync();}catch{}item.Load.Unload();}_loaded.Clear();GC.SuppressFinalize(this);}
  private sealed class PluginLoadContext(string mainAssemblyPath):AssemblyLoadContext(true){
    readonly AssemblyDependencyResolver _resolver=new(mainAssemblyPath);
    protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName name){
      // ホスト側と共有すべき契約アセンブリは Default context に任せる
      if(name.Name==typeof(IMascotPlugin).Assembly.GetName().Name)return null;
      // Other dependencies resolve from the plugin's own folder and deps.json; null lets the
      // Default context try.
      string? path=_resolver.ResolveAssemblyToPath(name);
      return path is null?null:LoadFromAssemblyPath(path);
    }
    // プラグイン依存先の native DLL を解決する
    protected override nint LoadUnmanagedDll(string name){
      string? path=_resolver.ResolveUnmanagedDllToPath(name);
      return path is null?IntPtr.Zero:LoadUnmanagedDllFromPath(path);
    }
  }
}
