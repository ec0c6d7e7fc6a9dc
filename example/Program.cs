using DesktopMascot.Plugins.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

// Does the mascot application's part: loads the plugins root given as the argument and runs
// the functions typed as "<plugin> <function> [input]", one a line, until the end of input.
await using var host = new PluginHost((_, directory) => new ConsoleContext(Path.Combine(directory, "data")));
await host.LoadAllAsync(args.FirstOrDefault() ?? "plugins");
foreach (var plugin in host.Plugins)
{
    Console.WriteLine($"{plugin.Instance.Name} ({plugin.Instance.DisplayName}) {plugin.Instance.Version}");
    foreach (var function in plugin.Instance.Functions) Console.WriteLine($"  {function.Name}: {function.Description}");
}
foreach (var failure in host.Failures) Console.WriteLine($"読み込み失敗: {failure.Directory}: {failure.Message}");
while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length < 2) { Console.WriteLine("入力: <プラグイン> <関数> [入力]"); continue; }
    var found = host.FindFunction(parts[0], parts[1]);
    if (found is null) { Console.WriteLine($"関数が見つかりません: {parts[0]} {parts[1]}"); continue; }
    if (found.RequiresConfirmation && !ConsoleContext.Ask($"{found.Description} を実行しますか?")) continue;
    try { Console.WriteLine(await found.Invoke(parts.ElementAtOrDefault(2) ?? "", default)); }
    catch (Exception ex) { Console.WriteLine(ex.Message); }
}

/// <summary>
/// Grants a permission only when the console answers "y".
/// </summary>
sealed class ConsoleContext(string dataDirectory) : IPluginContext
{
    public string PluginDataDirectory => dataDirectory;
    public ILogger Logger => NullLogger.Instance;
    public Task<bool> RequestPermissionAsync(PluginPermissions permission, string reason, CancellationToken cancellationToken)
        => Task.FromResult(Ask($"{reason}: 権限 {permission} を許可しますか?"));
    public static bool Ask(string question) { Console.Write(question + " [y/N] "); return Console.ReadLine()?.Trim() == "y"; }
}
