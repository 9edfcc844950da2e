/*
 * Immutable enrollment input; Kind is null when the caller omits it.
 */
using VelleTia.Contracts.Enums;

namespace VelleTia.Contracts.Identity;

public sealed record AgentEnrollRequest(
    string EnrollmentCode,
    string Hostname,
    AgentOs Os,
    string Version,
    DeviceKind? Kind = null
);
