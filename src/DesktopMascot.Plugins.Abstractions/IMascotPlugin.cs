/*
 * Defines what a plugin exposes and what the host gives it; the host compares Name and
 * RequiredPermissions with plugin.json before calling InitializeAsync.
 */
using Microsoft.Extensions.Logging;

namespace DesktopMascot.Plugins.Abstractions;

public interface IMascotPlugin
{
  string Name { get; }
  string DisplayName { get; }
  Version Version { get; }
  PluginPermissions RequiredPermissions { get; }
  IReadOnlyList<PluginFunction> Functions { get; }
  Task InitializeAsync(IPluginContext context,CancellationToken cancellationToken);
  Task DisposeAsync();
}

public interface IPluginContext
{
  string PluginDataDirectory { get; }
  ILogger Logger { get; }
  Task<bool> RequestPermissionAsync(PluginPermissions permission,string reason,CancellationToken cancellationToken);
}

/// <summary>
/// Values are single bits so they combine, e.g. Network|FileRead is 6.
/// </summary>
[Flags] public enum PluginPermissions { None=0, ReadSystemInfo=1, Network=2, FileRead=4, FileWrite=8, ShellExecute=16, ReadMemory=32, DesktopWrite=64 }
