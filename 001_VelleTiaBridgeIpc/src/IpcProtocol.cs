/*
 * Opens a stream to the Bridge service: a Unix domain socket on most platforms and a named pipe on
 * Windows, chosen per call by ConnectAsync. Connection failures become
 * BridgeServiceUnavailableException, with a message that separates "not running", "no answer in
 * time" and "access denied". On Windows the pipe's existence is checked before connecting. For the
 * default endpoint, the pipe's owner SID must then be a well-known service account or the account
 * registered for the service. The caller owns the returned stream, and on failure the socket or
 * pipe is disposed before the exception leaves.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace VelleTia.Bridge.Ipc;

/// <summary>Connects to an endpoint on the current platform's transport.</summary>
internal static class IpcTransport
{
    public static Task<Stream> ConnectAsync(IpcEndpoint endpoint, TimeSpan timeout, CancellationToken cancellationToken) =>
        OperatingSystem.IsWindows()
            ? WindowsPipeClient.ConnectAsync(endpoint, timeout, cancellationToken)
            : ConnectUnixAsync(endpoint, timeout, cancellationToken);

    private static async Task<Stream> ConnectUnixAsync(
        IpcEndpoint endpoint, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The socket is created outside the try so each catch can dispose it; once wrapped, the
        // NetworkStream owns it, and disposing the stream closes the socket.
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            // The linked source cancels when either the caller's token fires or the timeout
            // elapses. The catch filter below tells them apart: if the caller's token was not
            // cancelled, the timeout did it.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(timeout);

            await socket.ConnectAsync(new UnixDomainSocketEndPoint(endpoint.Address), limit.Token)
                .ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (SocketException exception)
        {
            socket.Dispose();
            // AccessDenied means something is listening but this user may not open it; every other
            // socket error is reported as nothing listening on the endpoint.
            throw new BridgeServiceUnavailableException(
                exception.SocketErrorCode == SocketError.AccessDenied
                    ? $"This user cannot open {endpoint}: {exception.Message}"
                    : $"The PelvoTor Bridge service is not running (nothing listens on {endpoint}).",
                exception);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The service was unreachable within the timeout — unlike the Windows pipe, nothing
            // here raises TimeoutException on its own.
            socket.Dispose();
            throw new BridgeServiceUnavailableException($"The PelvoTor Bridge service did not answer on {endpoint}.");
        }
        catch
        {
            // Any other exception, including cancellation by the caller's own token, is rethrown
            // unchanged after the socket is released.
            socket.Dispose();
            throw;
        }
    }
}

/// <summary>Connects to the Bridge's named pipe on Windows.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsPipeClient
{
    /// <summary>Enough to exchange messages and learn the server's owner.</summary>
    private const PipeAccessRights Rights =
        PipeAccessRights.ReadData
        | PipeAccessRights.WriteData
        | PipeAccessRights.ReadAttributes
        | PipeAccessRights.ReadPermissions;

    public static async Task<Stream> ConnectAsync(IpcEndpoint endpoint, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Nothing listens if the pipe does not exist — saying "not running" beats a raw exception.
        if (!Exists(endpoint.Address))
        {
            throw new BridgeServiceUnavailableException("The PelvoTor Bridge service is not running.");
        }

        var pipe = new NamedPipeClientStream(
            ".",
            endpoint.Address,
            Rights,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification,
            HandleInheritability.None);

        try
        {
            // The timeout is passed as whole milliseconds, so a fractional part is dropped, e.g.
            // 2.5 s becomes 2500.
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false);

            // A user pipe could belong to another program that happens to share the name.
            if (endpoint.IsDefault)
            {
                // Only the default endpoint has its owner checked; a non-default endpoint is
                // returned as soon as it connects.
                VerifyOwner(pipe, endpoint);
            }

            return pipe;
        }
        catch (TimeoutException exception)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new BridgeServiceUnavailableException(
                $"The PelvoTor Bridge service did not answer on {endpoint}.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new BridgeServiceUnavailableException($"This user cannot open {endpoint}: {exception.Message}", exception);
        }
        catch (IOException exception)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new BridgeServiceUnavailableException(
                $"The PelvoTor Bridge service is not running ({exception.Message}).", exception);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Whether a server is currently listening on this pipe name.</summary>
    internal static bool Exists(string pipeName)
    {
        try
        {
            // Lists the pipe namespace and matches the name case-insensitively against each
            // entry's file name.
            return Directory.EnumerateFiles(@"\\.\pipe\")
                .Any(path => string.Equals(Path.GetFileName(path), pipeName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cannot enumerate (rare); let the real connect find out rather than guess a refusal.
            return true;
        }
    }

    /// <summary>
    /// Throws UntrustedBridgeEndpointException before anything is written to the pipe when the
    /// owner is unknown or not accepted by IsTrustedOwner.
    /// </summary>
    private static void VerifyOwner(NamedPipeClientStream pipe, IpcEndpoint endpoint)
    {
        // GetOwner is read as a SecurityIdentifier with a type test, so a missing owner arrives
        // here as null and fails the check.
        var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null || !IsTrustedOwner(owner, ConfiguredServiceAccount()))
        {
            throw new UntrustedBridgeEndpointException(
                $"{endpoint} is not owned by the PelvoTor Bridge service (owner: {Describe(owner)}); nothing was sent to it. " +
                "Another program may be using the name; restart the PelvoTor Bridge service.");
        }
    }

    /// <summary>
    /// Whether an owner is a plausible PelvoTor Bridge service.
    /// </summary>
    internal static bool IsTrustedOwner(SecurityIdentifier owner, SecurityIdentifier? serviceAccount) =>
        owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
        || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
        || owner.IsWellKnown(WellKnownSidType.LocalServiceSid)
        || owner.IsWellKnown(WellKnownSidType.NetworkServiceSid)
        || serviceAccount is not null && owner == serviceAccount;

    /// <summary>
    /// The account the installed service runs as — an owner other than SYSTEM is perfectly
    /// normal, so it must be allowed.
    /// </summary>
    internal static SecurityIdentifier? ConfiguredServiceAccount()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\PelvoTorBridge");
            // ObjectName is the logon account of the installed service; if the key or value is
            // missing or blank, null is returned and only the well-known SIDs are accepted.
            if (key?.GetValue("ObjectName") is not string objectName || string.IsNullOrWhiteSpace(objectName))
            {
                return null;
            }

            // The name LocalSystem has no account to translate, so it maps straight to the
            // well-known SID.
            if (string.Equals(objectName, "LocalSystem", StringComparison.OrdinalIgnoreCase))
            {
                return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            }

            // A local account written as ".\name" is rewritten with the machine name before
            // translation, e.g. ".\svc" on host PC1 becomes "PC1\svc".
            if (objectName.StartsWith(@".\", StringComparison.Ordinal))
            {
                objectName = Environment.MachineName + @"\" + objectName[2..];
            }

            return (SecurityIdentifier)new NTAccount(objectName).Translate(typeof(SecurityIdentifier));
        }
        catch (Exception exception) when (exception is SystemException or IdentityNotMappedException)
        {
            return null;
        }
    }

    private static string Describe(SecurityIdentifier? sid)
    {
        if (sid is null)
        {
            return "unknown";
        }

        try
        {
            // Gives "DOMAIN\name (SID)" for the error message; if the SID maps to no account, only
            // the SID string is shown.
            return $"{sid.Translate(typeof(NTAccount))} ({sid})";
        }
        catch (IdentityNotMappedException)
        {
            return sid.ToString();
        }
    }
}
