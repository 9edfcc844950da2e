using System.Text.Json;

namespace VelleTia.Contracts.Messages.Common;

/// <summary>A data source or target of a step: its kind and its kind-specific configuration.</summary>
public sealed record Endpoint(long Id, string Kind, JsonElement Config);
