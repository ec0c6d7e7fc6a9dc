/*
 * Immutable records for plugin loading: a manifest with assembly, version, permissions and
 * optional signature; a loaded instance paired with its manifest and directory; or a directory's
 * failure message with an optional exception.
 */
namespace DesktopMascot.Plugins.Abstractions;

public sealed record PluginManifest(
    string Name,
    string Version,
    string Assembly,
    PluginPermissions RequiredPermissions = PluginPermissions.None,
    string? Signature = null,
    bool Enabled = true);

public sealed record LoadedPlugin(
    IMascotPlugin Instance,
    PluginManifest Manifest,
    string Directory);

public sealed record PluginLoadFailure(string Directory, string Message, Exception? Exception = null);
