/*
 * Builds the status answer for a caller from three sources: the agent's saved state (possibly
 * absent), the configuration (possibly unreadable), and the live session counts and target health
 * readings. Configured services drive the service list, and each one is paired with its announced
 * assignment by service key. Every input may be null. Each missing piece then shows up as a null
 * field or a default in the answer, so the build never fails.
 */
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.Tunnels;
using VelleTia.Contracts.Enums;
using VelleTia.Edge.Hosting;

namespace VelleTia.Bridge.State;

/// <summary>
/// Turns the agent's state, its configuration and the open sessions into the status answer.
/// </summary>
public static class BridgeStatusReport {
	/// <summary>
	/// What of an assigned service is told before the console has announced that it is sharing.
	/// </summary>
	public const string NotAnnounced = "Not announced yet";

	public static BridgeStatusInfo Build(BridgeState? state, BridgeConfiguration? configuration, string? configurationError, string configurationFile, bool enrolled, bool serviceRunning, IReadOnlyDictionary<Guid, int>? sessions, IpcPeer? caller, TunnelTargetHealth? targets = null) {
		// A null state gives an empty lookup. Two assignments sharing one ServiceKey make
		// ToDictionary throw.
		var assignments = ((IEnumerable<BridgeServiceState>?)state?.Services ?? []).ToDictionary(s => s.ServiceKey);

		// Only configured services are listed. An assignment whose key is not in the configuration
		// is dropped, and a null configuration yields an empty list.
		var services = (configuration?.Services ?? [])
			.Select(service => {
				// When no assignment matches, assignment stays null, and the service reads as
				// NotAnnounced.
				assignments.TryGetValue(service.ServiceKey, out var assignment);
				// Without health readings, all three Target fields come out null.
				var reading = targets?.Of(service.Host, service.Port);
				// OpenSessions is null when session counts are unknown, and 0 when counts exist
				// but this service has none. ApprovalReason is only passed on for a rejected
				// assignment.
				return new IpcServiceStatus {
					ServiceKey = service.ServiceKey,
					Name = service.Name,
					Host = service.Host,
					Port = service.Port,
					Enabled = service.Enabled,
					Approval = assignment is null ? IpcApproval.NotAnnounced : Map(assignment.Approval),
					PelvoTorStatus = assignment?.Describe() ?? NotAnnounced,
					ApprovalReason = assignment is { Approval: TunnelApproval.Rejected } ? assignment.ApprovalReason : null,
					ServerEnabled = assignment?.ServerEnabled,
					PublicPort = assignment?.PublicPort,
					PublicAddress = assignment?.PublicAddress,
					OpenSessions = sessions is null ? null : sessions.GetValueOrDefault(service.ServiceKey),
					TargetReachable = reading?.Reachable,
					TargetCheckedAt = reading?.CheckedAt,
					TargetDetail = reading?.Detail
				};
			})
			.ToList();

		// ServerUrl prefers the configuration over the state. AutoUpdate counts as on when there
		// is no configuration. IsOlder compares the announced version with the state's version, or
		// with the running build if the state has none. The total of OpenSessions sums every
		// entry, including keys of services that are not configured.
		return new BridgeStatusInfo {
			BridgeVersion = state?.Version ?? AgentBuild.Version,
			CanonicalVersion = state?.CanonicalVersion ?? Hosting.CanonicalVersion.Current,
			ServiceRunning = serviceRunning,
			ProcessId = state?.ProcessId,
			Connection = state is null ? null : Map(state.Connection),
			Detail = state?.Detail,
			Since = state?.Since,
			StateUpdatedAt = state?.UpdatedAt,
			BridgeId = state?.BridgeId,
			Entity = state?.Entity is null
				? null
				: new IpcEntityInfo {
					EntityId = state.Entity.EntityId,
					Name = state.Entity.Name,
					Slug = state.Entity.Slug
				},
			ServerUrl = configuration?.ServerUrl ?? state?.ServerUrl,
			Enrolled = enrolled,
			ConfigurationFile = configurationFile,
			ConfigurationError = configurationError,
			AutoUpdate = configuration?.AutoUpdate ?? true,
			Update = state?.Update is null
				? null
				: new IpcUpdateInfo {
					Version = state.Update.Version,
					ReceivedAt = state.Update.ReceivedAt,
					RequestedAt = state.Update.RequestedAt,
					Stage = Map(state.Update.Stage),
					Detail = state.Update.Detail,
					IsOlder = Updating.VersionOrder.IsOlder(state.Update.Version, state.Version ?? AgentBuild.Version)
				},
			LastTunnelRefusal = state?.LastTunnelRefusal is null
				? null
				: new IpcTunnelRefusal {
					At = state.LastTunnelRefusal.At,
					Message = state.LastTunnelRefusal.Message
				},
			Services = services,
			OpenSessions = sessions?.Sum(x => x.Value),
			Caller = caller?.Account,
			CallerCanChange = caller?.CanChange ?? false
		};
	}

	/// <summary>
	/// Any value not listed here reads as Starting.
	/// </summary>
	public static IpcConnectionState Map(BridgeConnectionState state) =>
		state switch {
			BridgeConnectionState.Starting => IpcConnectionState.Starting,
			BridgeConnectionState.NotConfigured => IpcConnectionState.NotConfigured,
			BridgeConnectionState.NotEnrolled => IpcConnectionState.NotEnrolled,
			BridgeConnectionState.Connecting => IpcConnectionState.Connecting,
			BridgeConnectionState.Connected => IpcConnectionState.Connected,
			BridgeConnectionState.Disconnected => IpcConnectionState.Disconnected,
			BridgeConnectionState.Revoked => IpcConnectionState.Revoked,
			BridgeConnectionState.Stopped => IpcConnectionState.Stopped,
			BridgeConnectionState.ServerMismatch => IpcConnectionState.ServerMismatch,
			_ => IpcConnectionState.Starting
		};

	/// <summary>
	/// Only four stages map by name. Everything else, such as a stage awaiting approval, becomes
	/// AwaitingApproval.
	/// </summary>
	public static IpcUpdateStage Map(AgentUpdateStage stage) =>
		stage switch {
			AgentUpdateStage.Downloading => IpcUpdateStage.Downloading,
			AgentUpdateStage.Verified => IpcUpdateStage.Verified,
			AgentUpdateStage.Restarting => IpcUpdateStage.Restarting,
			AgentUpdateStage.Failed => IpcUpdateStage.Failed,
			_ => IpcUpdateStage.AwaitingApproval
		};

	/// <summary>
	/// Anything besides Approved or Rejected is reported as Pending.
	/// </summary>
	static IpcApproval Map(TunnelApproval approval) =>
		approval switch {
			TunnelApproval.Approved => IpcApproval.Approved,
			TunnelApproval.Rejected => IpcApproval.Rejected,
			_ => IpcApproval.Pending
		};
}
