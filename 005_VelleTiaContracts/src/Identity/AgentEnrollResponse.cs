/*
 * Immutable agent id and device secret pair, compared by value.
 */
using System;

namespace VelleTia.Contracts.Identity;

public sealed record AgentEnrollResponse(
    Guid AgentId,
    string DeviceSecret
);
