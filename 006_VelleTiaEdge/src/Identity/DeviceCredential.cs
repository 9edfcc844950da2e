using System.Security.Cryptography;
using System.Text;

namespace VelleTia.Edge.Identity;

/// <summary>
/// The agent's device credential: <c>device_id</c> (the agent's uuid), <c>device_secret</c>, and
/// the fingerprint of the enrollment code it was obtained with.
///
/// <see cref="ToString"/> leaves the secret out, so the credential can be logged by accident
/// without leaking it.
/// </summary>
public sealed record DeviceCredential(string DeviceId, string DeviceSecret, string? EnrollmentCodeFingerprint = null)
{
    /// <summary>SHA-256 of the trimmed enrollment code, hex lower case.</summary>
    public static string FingerprintOf(string enrollmentCode) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(enrollmentCode.Trim())));

    /// <summary>
    /// Whether this credential was obtained with <paramref name="enrollmentCode"/>. Compared by
    /// fingerprint in constant time, never on the codes themselves.
    /// </summary>
    public bool CameFrom(string enrollmentCode) =>
        EnrollmentCodeFingerprint != null &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(EnrollmentCodeFingerprint),
            Encoding.ASCII.GetBytes(FingerprintOf(enrollmentCode)));

    /// <summary>
    /// The secret and the fingerprint are both left out on purpose; this replaces the record's
    /// generated ToString, which would print every member.
    /// </summary>
    public override string ToString() => $"DeviceCredential {{ DeviceId = {DeviceId} }}";
}
