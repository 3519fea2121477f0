/*
 * Holds one dependency: a GUID, an optional minimum version and a required flag.
 */
namespace Renrozo.ModManager;

public sealed record Dependency(string Guid, string? MinimumVersion, bool Required);
