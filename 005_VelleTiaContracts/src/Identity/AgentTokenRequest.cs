/*
 * Carries the same agent id and device secret pair as the enrollment response.
 */
using System;

namespace VelleTia.Contracts.Identity;

public sealed record AgentTokenRequest(
    Guid AgentId,
    string DeviceSecret
);
