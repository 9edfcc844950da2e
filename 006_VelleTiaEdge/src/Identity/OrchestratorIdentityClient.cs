using System.Net;
using System.Text;
using System.Text.Json;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Identity;
using VelleTia.Contracts.Serialization;
using VelleTia.Edge.Connection;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Identity;

/// <summary>
/// HTTP side of the enrollment protocol: enrollment (single use) and device authentication
/// (the secret is sent as is; the TLS tunnel protects it).
/// </summary>
public sealed class OrchestratorIdentityClient
{
    /// <summary>Client name under which the agent declares its <c>HttpClient</c> service.</summary>
    public const string HttpClientName = "velletia-orchestrator";

    private readonly IHttpClientFactory _clients;
    private readonly string _serverUrl;
    private readonly ILogger<OrchestratorIdentityClient> _logger;

    public OrchestratorIdentityClient(
        IHttpClientFactory clients,
        string serverUrl,
        ILogger<OrchestratorIdentityClient> logger)
    {
        _clients = clients;
        _serverUrl = serverUrl;
        _logger = logger;
    }

    /// <summary>
    /// Exchanges the enrollment code for a device credential.
    /// </summary>
    /// <exception cref="EnrollmentRejectedException">The control plane refused the code (401).</exception>
    public Task<DeviceCredential> EnrollAsync(string enrollmentCode, CancellationToken cancellationToken) =>
        EnrollAsync(enrollmentCode, DeviceKind.Agent, cancellationToken);

    /// <summary>
    /// Exchanges the enrollment code for a device credential, declaring this device's
    /// <see cref="DeviceKind"/>: a code from the wrong product is refused
    /// (<see cref="EnrollmentRejectedException"/>).
    /// </summary>
    /// <exception cref="EnrollmentRejectedException">The control plane refused the code (401).</exception>
    public async Task<DeviceCredential> EnrollAsync(
        string enrollmentCode, DeviceKind kind, CancellationToken cancellationToken)
    {
        // The fingerprint is taken before the request, from the code as the caller passed it;
        // FingerprintOf trims it.
        var fingerprint = DeviceCredential.FingerprintOf(enrollmentCode);

        var request = new AgentEnrollRequest(
            enrollmentCode,
            Environment.MachineName,
            OperatingSystem.IsWindows() ? AgentOs.Windows : AgentOs.Linux,
            AgentBuild.Version,
            kind);

        using var client = CreateClient();

        using var response = await client
            .PostAsync(Relative("/agents/enroll"), Json(request), cancellationToken)
            .ConfigureAwait(false);

        // Only a 401 counts as a refusal of the code. Other failure statuses throw
        // HttpRequestException below and can be retried.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The envelope tells apart a code that is unusable (invalid, spent, expired) from one
            // that belongs to the other product. A body that cannot be read at all still refuses,
            // just without a refinement — a refusal is a refusal.
            AgentIdentityError? refusal = null;
            try
            {
                refusal = await ReadAsync<AgentIdentityError>(response, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            throw new EnrollmentRejectedException(refusal?.Error ?? "invalid_enrollment_code");
        }

        response.EnsureSuccessStatusCode();

        var enrolled = await ReadAsync<AgentEnrollResponse>(response, cancellationToken).ConfigureAwait(false);

        // Each of these checks guards a value that later becomes the device identity or its
        // secret.
        if (enrolled == null || enrolled.AgentId == Guid.Empty || string.IsNullOrWhiteSpace(enrolled.DeviceSecret))
            throw new InvalidOperationException(
                "The orchestrator answered the enrollment with no agent_id or device_secret.");

        _logger.LogInformation("Enrolled with the orchestrator as agent {AgentId}.", enrolled.AgentId);

        // The contract declares agent_id a uuid. The code's fingerprint is kept so a later start
        // can tell whether an installed code is the one this credential came from.
        return new DeviceCredential(enrolled.AgentId.ToString(), enrolled.DeviceSecret, fingerprint);
    }

    /// <summary>
    /// Requests a short-lived access token.
    /// </summary>
    /// <param name="now">Clock of the lifetime computation (<see cref="TimeProvider"/> caller-side), <c>expires_at = now + expires_in</c>.</param>
    /// <exception cref="DeviceCredentialRejectedException">The orchestrator refused the credential (401).</exception>
    public async Task<AccessToken> RequestTokenAsync(
        DeviceCredential credential, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // A device_id that is not a uuid can never authenticate, so it is handled like a rejected
        // credential and leads to revocation.
        if (!Guid.TryParse(credential.DeviceId, out var deviceId))
            throw new DeviceCredentialRejectedException(credential.DeviceId);

        var request = new AgentTokenRequest(deviceId, credential.DeviceSecret);

        using var client = CreateClient();

        using var response = await client
            .PostAsync(Relative("/agents/token"), Json(request), cancellationToken)
            .ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new DeviceCredentialRejectedException(credential.DeviceId);

        response.EnsureSuccessStatusCode();

        var issued = await ReadAsync<AgentTokenResponse>(response, cancellationToken).ConfigureAwait(false);

        if (issued == null || string.IsNullOrWhiteSpace(issued.AccessToken))
            throw new InvalidOperationException("The orchestrator returned a token response with no access_token.");

        // ExpiresIn is taken in seconds from the given now: for example, now 10:00:00 with
        // expires_in 900 gives 10:15:00.
        return new AccessToken(issued.AccessToken, now.AddSeconds(issued.ExpiresIn));
    }

    private static StringContent Json<T>(T body) =>
        new(NowContractsJson.Serialize(body), Encoding.UTF8, "application/json");

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return NowContractsJson.Deserialize<T>(json);
    }

    /// <summary>
    /// Relative URL against the client base address: the API paths are root-relative, and joining
    /// a root-relative path would replace the base path.
    /// </summary>
    private static string Relative(string path) => path.TrimStart('/');

    private HttpClient CreateClient()
    {
        VelleTia.Edge.Connection.ServerAddress address;
        // This throws ReinstallRequiredException, so a missing or malformed URL parks the agent
        // instead of making it retry.
        if (!Edge.Connection.ServerAddress.TryParse(_serverUrl, out address))
            throw new ReinstallRequiredException(
                "Agent:ServerUrl is not configured (or is not an http, https, ws or wss URL), so this agent has no way to obtain a token. The installer writes it into agent.ini.");

        var client = _clients.CreateClient(HttpClientName);
        client.BaseAddress = address.Http;
        return client;
    }
}
