using System;
using System.Collections.Generic;
using System.Text.Json;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>Progress event for a plan step.</summary>
[MessageType("StepEvent", Direction.AgentToServer)]
public sealed record StepEvent(
    Guid RequestId,
    Guid RunId,
    StepEventKind Event,
    long? Rows = null,
    int? Pct = null,
    IReadOnlyList<LogLine>? Lines = null,
    JsonElement? Metrics = null,
    ErrorCode? ErrorCode = null,
    string? Message = null,
    bool? Retryable = null,
    long? CpuMs = null,
    long? PeakMemoryBytes = null) : IMessage;
