namespace VelleTia.Contracts.Identity;

/// <summary>
/// The agent's authentication wire contract. Shared so that the agent's construction of a request and
/// the server's validation of it cannot drift.
/// </summary>
/// <remarks>
/// The two sides agree on what an empty or malformed credential means because they read it from the
/// same place. A literal typed twice is two literals that can silently disagree. These are strings,
/// not enums: their whole purpose is to cross a process boundary in a JSON error and on a URL, where
/// their wire value is what is checked for.
/// </remarks>
public static class AgentIdentity
{
    /// <summary>The route a device exchanges an enrollment code on. Agent and bridge both use it.</summary>
    public const string EnrollPath = "/agents/enroll";

    /// <summary>The route a device exchanges its long-lived credential on, for a JWT to open a socket with.</summary>
    public const string TokenPath = "/agents/token";

    /// <summary>The route the JWKS the server signs tokens with is published on.</summary>
    public const string JwksPath = "/.well-known/jwks.json";

    /// <summary>The audience every token carries and every socket checks. One string, so the two cannot drift.</summary>
    public const string Audience = "velletia-websocket";

    /// <summary>The claim an agent token carries: the entity the device is a member of.</summary>
    /// <remarks>
    /// The entity, not the agent: a token carrying an entity id can serve the bridge's many cloud
    /// connections, while an agent holds exactly one, so sending the entity is the same thing as
    /// sending the agent.
    /// </remarks>
    public const string OwnerEntityIdClaim = "owner_entity_id";

    /// <summary>How a token is to be presented. OAuth2 requires the response to carry it explicitly.</summary>
    public const string TokenType = "Bearer";

    /// <summary>Marks a credential as one the server minted as an enrollment code.</summary>
    /// <remarks>
    /// A prefix rather than a column flag, because the client only ever has the secret — deriving the
    /// kind by comparing it against every enrollment code's stored hash would be a scan that has to
    /// read rows for the common case of a long-lived secret, which matches nothing.
    /// </remarks>
    public const string EnrollmentCodePrefix = "dsn_enr_";

    /// <summary>Marks a credential as the long-lived secret issued once an enrollment code is spent.</summary>
    public const string DeviceSecretPrefix = "dsn_sec_";

    /// <summary>
    /// Error codes sent in JSON error bodies; clients branch on these exact strings.
    /// </summary>
    public const string InvalidEnrollmentCode = "invalid_enrollment_code";
    public const string EnrollmentCodeWrongKind = "enrollment_code_wrong_kind";
    public const string InvalidDeviceCredential = "invalid_device_credential";
}
