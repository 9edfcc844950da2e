using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Hosting;
using VelleTia.Edge.Identity;
using Microsoft.Extensions.Logging.Abstractions;

namespace VelleTia.Bridge.Identity;

/// <summary>Enrolling a Bridge with the code PelvoTor's settings page shows for it.</summary>
public sealed class BridgeEnrollment
{
    private readonly BridgePaths paths;
    private readonly BridgeConfigurationStore configuration;
    private readonly IHttpClientFactory clients;

    public BridgeEnrollment(BridgePaths paths, BridgeConfigurationStore configuration, IHttpClientFactory clients)
    {
        this.paths = paths;
        this.configuration = configuration;
        this.clients = clients;
    }

    /// <exception cref="BridgeEnrollmentException">The server address is unusable, the code is malformed or
    /// refused, or the server could not be reached.</exception>
    public async Task<EnrollmentOutcome> EnrollAsync(string serverUrl, string code, CancellationToken cancellationToken)
    {
        // Surrounding whitespace from a pasted command line is dropped before validation, so the
        // trimmed values are the ones checked, stored and reported.
        serverUrl = serverUrl.Trim();
        code = code.Trim();

        if (!Edge.Connection.ServerAddress.TryParse(serverUrl, out _))
        {
            throw new BridgeEnrollmentException(
                EnrollmentFailure.InvalidInput,
                $"'{serverUrl}' is not an http, https, ws or wss URL.");
        }
        // Only ASCII letters, digits, '-' and '_' pass; an empty code is refused here rather than
        // sent to the server.
        if (code.Length == 0 || code.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
        {
            throw new BridgeEnrollmentException(
                EnrollmentFailure.InvalidInput,
                "The enrollment code has characters an enrollment code never has; copy it again from PelvoTor.");
        }

        var before = configuration.LoadOrEmpty();

        // Rewrites whatever configuration is there (or an empty one) before anything is enrolled.
        configuration.Save(before);

        var store = new ProtectedCredentialStore(paths.Edge, NullLogger<ProtectedCredentialStore>.Instance);
        // Read before the new credential overwrites it, so the outcome can report which bridge id
        // this enrollment replaced.
        var previous = TryReadPrevious(store);

        var client = new OrchestratorIdentityClient(
            clients, serverUrl, NullLogger<OrchestratorIdentityClient>.Instance);

        DeviceCredential credential;
        try
        {
            credential = await client.EnrollAsync(code, Contracts.Enums.DeviceKind.Bridge, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (EnrollmentRejectedException ex) when (ex.WrongKind)
        {
            throw new BridgeEnrollmentException(
                EnrollmentFailure.Refused,
                "PelvoTor refused the enrollment code: it was generated for an agent, not for a " +
                "PelvoTor Bridge. The code was not used: install the agent with it, or generate a " +
                "code for a bridge in PelvoTor.");
        }
        catch (EnrollmentRejectedException)
        {
            throw new BridgeEnrollmentException(
                EnrollmentFailure.Refused,
                "PelvoTor refused the enrollment code: it expired, was already used, or was " +
                "mistyped. Generate a new code for this bridge in PelvoTor and enroll again.");
        }
        catch (HttpRequestException ex)
        {
            throw new BridgeEnrollmentException(
                EnrollmentFailure.Unreachable,
                $"Could not enroll with {serverUrl}: {ex.Message}");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new BridgeEnrollmentException(
                EnrollmentFailure.Unreachable,
                $"Could not enroll with {serverUrl}: the server did not answer in time.");
        }

        // Nothing is written to disk until the server has accepted the code, so a refused or
        // failed enrollment leaves the earlier identity in place.
        Directory.CreateDirectory(paths.DataRoot);
        // The server address is recorded next to the credential so a later change of server_url
        // can be detected as a mismatch against it.
        new CredentialServer(paths).Write(serverUrl);
        store.Write(credential);

        // Makes the credential file's owner match the data directory's.
        UnixFileOwnership.CopyFrom(paths.DataRoot, paths.CredentialFile);

        // Reloaded rather than reusing the earlier copy, and only ServerUrl is replaced, so every
        // other setting is kept.
        configuration.Save(configuration.LoadOrEmpty() with { ServerUrl = serverUrl });

        // A device id that is not a GUID is remembered as no bridge id rather than failing an
        // enrollment that already succeeded.
        InstallerServerHint.For(paths).Remember(
            serverUrl, Guid.TryParse(credential.DeviceId, out var bridgeId) ? bridgeId : null);

        return new EnrollmentOutcome(
            credential.DeviceId,
            serverUrl,
            previous is not null && previous != credential.DeviceId ? previous : null);
    }

    /// <summary>
    /// The bridge id an earlier enrollment left behind, or <c>null</c> when there was none.
    /// </summary>
    /// <remarks>
    /// Unreadable state is taken as no previous enrollment rather than an error: enrolling
    /// again is the way out of exactly that, and refusing to is no use to anyone here.
    /// </remarks>
    private static string? TryReadPrevious(ProtectedCredentialStore store)
    {
        try
        {
            return store.Read()?.DeviceId;
        }
        catch (DeviceCredentialUnreadableException)
        {
            return null;
        }
    }
}

/// <param name="ReplacedBridgeId">The bridge id this machine already had, when this replaced it.</param>
public sealed record EnrollmentOutcome(string BridgeId, string ServerUrl, string? ReplacedBridgeId);

/// <summary>An enrollment that failed, and the kind of failure.</summary>
public sealed class BridgeEnrollmentException : Exception
{
    public BridgeEnrollmentException(EnrollmentFailure failure, string message) : base(message)
    {
        Failure = failure;
    }

    public EnrollmentFailure Failure { get; }
}
