using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// The IPC contract version. A breaking protocol change increments this; the service
/// answers a mismatched request with <c>unsupported_version</c> rather than guessing.
/// </summary>
public static class IpcProtocol
{
    /// <summary>Current protocol version.</summary>
    public const int Version = 1;

    /// <summary>Largest message, in bytes, read from either side.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    /// <summary>Property naming used by every IPC message.</summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}

/// <summary>Operation names. Unknown operations are rejected, never guessed at.</summary>
public static class IpcOperations
{
    /// <summary>
    /// Operation names are compared ordinally, so case and spelling must match the service exactly.
    /// </summary>
    public const string Status = "status";
    public const string ListServices = "services.list";
    public const string AddService = "services.add";
    public const string EditService = "services.edit";
    public const string RemoveService = "services.remove";
    public const string TestService = "services.test";
    public const string Enroll = "enroll";

    /// <summary>Whether the operation changes the service's configuration or state.</summary>
    public static bool IsWrite(string operation) =>
        operation is AddService or EditService or RemoveService or Enroll or SetAutoUpdate or UpdateNow;
    /// <summary>
    /// Declared after IsWrite but still constants, so IsWrite can name them regardless of order.
    /// </summary>
    public const string SetAutoUpdate = "auto_update.set";
    public const string UpdateNow = "update.now";

    /// <summary>Every operation this protocol defines.</summary>
#if NETFRAMEWORK
    public static IReadOnlyCollection<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
#else
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
#endif
    {
        Status, ListServices, AddService, EditService, RemoveService, TestService, Enroll, SetAutoUpdate, UpdateNow,
    };
}

/// <summary>Machine-readable failure codes.</summary>
public static class IpcErrorCodes
{
    /// <summary>
    /// Error codes are sent over the wire as plain strings; renaming one breaks clients and
    /// services that share this contract.
    /// </summary>
    public const string UnsupportedVersion = "unsupported_version";
    public const string UnknownOperation = "unknown_operation";
    public const string BadRequest = "bad_request";
    public const string MessageTooLarge = "message_too_large";
    public const string AccessDenied = "access_denied";
    public const string InvalidConfiguration = "invalid_configuration";
    public const string ConfigurationNotWritable = "configuration_not_writable";
    public const string NotFound = "not_found";
    public const string EnrollmentRefused = "enrollment_refused";
    public const string ServerUnreachable = "server_unreachable";
    /// <summary>
    /// The operation cannot be served right now, as opposed to failing.
    /// </summary>
    public const string NotAvailable = "not_available";

    /// <summary>The service could not take the update.</summary>
    public const string UpdateNotPossible = "update_not_possible";
    /// <summary>
    /// Catch-all for failures the service did not classify.
    /// </summary>
    public const string InternalError = "internal_error";
}

/// <summary>Connection state as the IPC contract and the desktop report it.</summary>
public enum IpcConnectionState
{
    /// <summary>The service has just started; no decision yet.</summary>
    Starting,

    /// <summary>No server and no registration code configured.</summary>
    NotConfigured,

    /// <summary>Server configured, nothing enrolled.</summary>
    NotEnrolled,

    /// <summary>Opening or handshaking.</summary>
    Connecting,

    /// <summary>
    /// Handshake done; the bridge is talking to its server.
    /// </summary>
    Connected,

    /// <summary>
    /// Was connected or tried to connect and lost the link; unlike Revoked, reconnecting may
    /// recover.
    /// </summary>
    Disconnected,

    /// <summary>The server revoked trust. Only a new enrollment recovers.</summary>
    Revoked,

    /// <summary>Stopped by the user.</summary>
    Stopped,

    /// <summary>Reached a server that answered for a different identity.</summary>
    ServerMismatch,
}

/// <summary>Whether the local operator has answered the server's question.</summary>
public enum IpcApproval
{
    /// <summary>
    /// The server has not asked the operator yet.
    /// </summary>
    NotAnnounced,
    Pending,
    Approved,
    Rejected,
}

/// <summary>How far an update has come.</summary>
public enum IpcUpdateStage
{
    /// <summary>
    /// Offered but not started; the operator or auto-update setting must allow it first.
    /// </summary>
    AwaitingApproval,
    Downloading,
    Verified,
    Restarting,
    /// <summary>
    /// Serialized as "awaiting_approval", "downloading" and so on by the snake_case enum converter.
    /// </summary>
    Failed,
}
