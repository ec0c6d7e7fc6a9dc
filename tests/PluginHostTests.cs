/*
 * Exercises PluginHost against the built plugins root and against a temporary root of hand-made
 * plugin folders, checking what ends up in Plugins and what ends up in Failures. Every test loads
 * through LoadAsync, whose context factory picks the permission answer per folder. Folders from
 * the nested Folder helper reuse the desktop plugin's files and differ only in plugin.json, so
 * each failure traces to one manifest field.
 */
using DesktopMascot.Plugins.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DesktopMascot.Plugins.Tests;

/// <summary>
/// Answers every permission request with the same fixed value; its data directory is empty and its
/// logger discards everything.
/// </summary>
sealed class TestContext(bool grant) : IPluginContext
{
    public string PluginDataDirectory => "";
    public ILogger Logger => NullLogger.Instance;
    public Task<bool> RequestPermissionAsync(PluginPermissions permission, string reason, CancellationToken cancellationToken) => Task.FromResult(grant);
}

public class PluginHostTests
{
    /// <summary>
    /// The plugins root that the build lays out at the repository root.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../plugins"));

    internal static async Task<PluginHost> LoadAsync(string root)
    {
        // A folder whose name ends in "refused" gets a context that refuses every permission.
        var host = new PluginHost((_, directory) => new TestContext(!directory.EndsWith("refused")));
        await host.LoadAllAsync(root);
        return host;
    }

    internal static Task<string> Call(PluginHost host, string plugin, string function, string input = "") => host.FindFunction(plugin, function)!.Invoke(input, default);

    [Fact]
    public async Task LoadsBothPluginsAndFindsFunctionsWhateverTheirCase()
    {
        await using var host = await LoadAsync(Root);
        Assert.Empty(host.Failures);
        Assert.Equal(["desktop", "web-feed"], host.Plugins.Select(p => p.Instance.Name).Order());
        Assert.All(host.Plugins, p => Assert.NotEmpty(p.Instance.Functions));
        // Both the plugin and the function are found without regard to case, and the result
        // carries the function's own spelling.
        Assert.Equal("fetchFeed", host.FindFunction("WEB-FEED", "FetchFEED")?.Name);
        Assert.Null(host.FindFunction("web-feed", "unknown"));
        Assert.Null(host.FindFunction("unknown", "getCount"));
    }

    [Fact]
    public async Task DisposeEmptiesPlugins()
    {
        var host = await LoadAsync(Root);
        await host.DisposeAsync();
        Assert.Empty(host.Plugins);
    }

    [Fact]
    public async Task RecordsEachBadFolderAndStillLoadsTheGoodOne()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        void Folder(string name, string manifest = "desktop", string assembly = "DesktopMascot.Plugin.Desktop.dll", string permissions = "DesktopWrite", bool enabled = true)
        {
            // Each call copies the whole desktop plugin folder and then overwrites its
            // plugin.json, so only the given manifest fields differ from a working plugin.
            var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "desktop"))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, "plugin.json"), $$"""{"name":"{{manifest}}","version":"1.0","assembly":"{{assembly}}","requiredPermissions":"{{permissions}}","enabled":{{(enabled ? "true" : "false")}}}""");
        }
        Folder("good");
        // A disabled folder must end up neither in Plugins nor in Failures: the exact dictionary
        // below has no entry for it.
        Folder("disabled", enabled: false);
        // An empty folder has no plugin.json; only its exception type is asserted below, not its
        // message.
        Directory.CreateDirectory(Path.Combine(root, "none"));
        // "goo" is a prefix of "good": the folder check must not admit it.
        Folder("goo", assembly: "../good/DesktopMascot.Plugin.Desktop.dll");
        Folder("renamed", manifest: "other");
        // The good folder shows DesktopWrite is enough; listing only Network leaves the
        // implementation asking for a permission the manifest lacks.
        Folder("lacking", permissions: "Network");
        Folder("refused");
        // The manifest names a copy of the assembly holding PluginHost; the expected message shows
        // the loader needs exactly one IMascotPlugin implementation in it.
        Folder("contract", assembly: "DesktopMascot.Plugins.Abstractions.dll");
        File.Copy(typeof(PluginHost).Assembly.Location, Path.Combine(root, "contract", "DesktopMascot.Plugins.Abstractions.dll"));

        await using var host = await LoadAsync(root);
        Assert.Equal(Path.Combine(root, "good"), Assert.Single(host.Plugins).Directory);
        // ToDictionary throws on a duplicate key, so each folder may be recorded at most once.
        var failures = host.Failures.ToDictionary(f => Path.GetFileName(f.Directory), f => f.Message);
        Assert.IsType<FileNotFoundException>(host.Failures.Single(f => f.Directory.EndsWith("none")).Exception);
        failures.Remove("none");
        Assert.Equal(new Dictionary<string, string>
        {
            ["goo"] = "プラグイン DLL がディレクトリ外を指しています",
            ["renamed"] = "plugin.json と実装の名前が一致しません",
            ["lacking"] = "実装が manifest 未記載の権限を要求しています",
            ["refused"] = "プラグイン権限が許可されませんでした",
            ["contract"] = "IMascotPlugin の実装は 1 個必要です",
        }, failures);
    }

    [Fact]
    public async Task DesktopFunctionsAnswerFalseOffWindows()
    {
        await using var host = await LoadAsync(Root);
        // "diagonal" is expected to answer "false" on every system, so this call runs even on
        // Windows.
        Assert.Equal("false", await Call(host, "desktop", "windows", "diagonal"));
        // On Windows these would act on the real desktop.
        if (OperatingSystem.IsWindows()) return;
        foreach (var function in host.Plugins.Single(p => p.Instance.Name == "desktop").Instance.Functions)
            Assert.Equal("false", await Call(host, "desktop", function.Name, "cascade"));
    }
}
