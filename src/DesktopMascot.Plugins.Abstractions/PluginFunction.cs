/*
 * Immutable records describing a callable plugin function: an optional named JSON input schema, an
 * async string-to-string invoker taking a cancellation token, and flags for AI exposure and
 * confirmation.
 */
using System.Text.Json;

namespace DesktopMascot.Plugins.Abstractions;

public sealed record PluginJsonSchema(string Name, JsonElement Schema);

public sealed record PluginFunction(
    string Name,
    string Description,
    PluginJsonSchema? InputSchema,
    bool ExposeToAi,
    Func<string, CancellationToken, Task<string>> Invoke,
    bool RequiresConfirmation = false);
