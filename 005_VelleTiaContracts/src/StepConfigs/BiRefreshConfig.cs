using System;
using System.Text.Json.Serialization;

namespace VelleTia.Contracts.StepConfigs;

/// <summary>Bridge-step config for <c>transformation.bi_refresh</c>.</summary>
/// <param name="BiTargetId">Id of the BI target to refresh.</param>
/// <param name="ObjectName">Dataset/report name.</param>
/// <param name="Project">Project.</param>
/// <param name="ParentProject">Parent project.</param>
/// <param name="WorkspaceId">Workspace id.</param>
public sealed record BiRefreshConfig(
    long BiTargetId,
    [property: JsonPropertyName("object")] string ObjectName,
    string? Project = null,
    string? ParentProject = null,
    Guid? WorkspaceId = null);
