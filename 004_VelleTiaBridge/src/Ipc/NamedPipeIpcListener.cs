using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using VelleTia.Bridge.Security;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// The control plane on Windows: a named pipe that any local signed-in user may open (not from the
/// network); what each may do is decided per request from the client's token.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class NamedPipeIpcListener(string pipeName, IpcCallerCheck callers) : IIpcListener
{
    private readonly PipeSecurity security = Security();

    public async Task<IIpcConnection> AcceptAsync(CancellationToken cancellationToken)
    {
        // One pipe instance per client: a new one waits while earlier ones are being served.
        var pipe = NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security);

        try
        {
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            return new Connection(pipe, callers);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private sealed class Connection(NamedPipeServerStream pipe, IpcCallerCheck callers) : IIpcConnection
    {
        public Stream Stream => pipe;

        /// <summary>
        /// The client connects at the Identification level: its token can be read while acting as
        /// the client, not used to act. It is judged after acting as the client ends, so the
        /// service's own account is read from the service's token.
        /// </summary>
        public IpcPeer Identify()
        {
            WindowsIdentity? client = null;
            pipe.RunAsClient(() => client = WindowsIdentity.GetCurrent(TokenAccessLevels.Query));
            using (client)
            {
                return callers.WindowsPeer(client!);
            }
        }

        public ValueTask DisposeAsync() => pipe.DisposeAsync();
    }
}
