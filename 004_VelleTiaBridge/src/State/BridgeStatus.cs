using VelleTia.Bridge.Hosting;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Bridge.State;

/// <summary>
/// What the running agent currently is, kept in memory and written to the state file.
/// </summary>
public sealed class BridgeStatus {
	readonly BridgeStateStore _store;
	readonly TimeProvider _time;
	readonly ILogger<BridgeStatus> _logger;
	readonly Lock _gate = new();
	/// <summary>
	/// Continuations run asynchronously, so code awaiting FirstConnected never runs on the thread
	/// that still holds _gate.
	/// </summary>
	readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

	BridgeState _state;
	/// <summary>
	/// Set after a failed write so the warning is logged once per run of failures, not on every
	/// change.
	/// </summary>
	bool _writeFailed;

	public BridgeStatus(BridgeStateStore store, TimeProvider time, ILogger<BridgeStatus> logger) {
		_store = store;
		_time = time;
		_logger = logger;
		_state = new BridgeState {
			Connection = BridgeConnectionState.Starting,
			Since = time.GetUtcNow(),
			Version = AgentBuild.Version,
			CanonicalVersion = CanonicalVersion.Current,
			ProcessId = Environment.ProcessId
		};
	}

	/// <summary>The state as it is now.</summary>
	public BridgeState Current {
		get {
			lock (_gate) {
				return _state;
			}
		}
	}

	/// <summary>
	/// Completes once the agent has first reached the connected state.
	/// </summary>
	public Task FirstConnected => _connected.Task;

	/// <summary>
	/// Moves to <paramref name="connection"/>; the moment the state changes is Since.
	/// The bridge id and the server URL keep what was learned before when these are not given.
	/// </summary>
	public void SetConnection(BridgeConnectionState connection, string? detail = null, Guid? bridgeId = null, string? serverUrl = null) =>
		Update(state => {
			// Since only moves when the connection or the detail differs; repeating the same state
			// keeps the original time.
			var same = state.Connection == connection && state.Detail == detail;
			var result = state with {
				Connection = connection,
				Detail = detail,
				Since = same ? state.Since : _time.GetUtcNow(),
				BridgeId = bridgeId ?? state.BridgeId,
				ServerUrl = serverUrl ?? state.ServerUrl
			};
			return result;
		});

	/// <summary>
	/// Replaces the assigned services and the entity with the latest announcement.
	/// </summary>
	public void SetAssignments(IReadOnlyList<BridgeServiceAssignment> services, BridgeEntity? entity = null) =>
		Update(state => {
			var result = state with {
				Services = [.. services.Select(BridgeServiceState.From)],
				ServicesAssignedAt = _time.GetUtcNow(),
				Entity = entity
			};
			return result;
		});

	/// <summary>Records the published update announcement, or clears it with null.</summary>
	public void SetUpdate(BridgeUpdateState? update) =>
		Update(state => state with { Update = update });

	/// <summary>
	/// Records that the console refused a tunnel and the message it gave, so an operator sees
	/// why the console does not connect instead of digging through logs.
	/// </summary>
	public void ReportTunnelRefusal(string message) =>
		Update(state => state with { LastTunnelRefusal = new() { At = _time.GetUtcNow(), Message = message } });

	/// <summary>
	/// Changes what is known of the published update announcement, keeping the rest.
	/// </summary>
	public void ChangeUpdate(Func<BridgeUpdateState, BridgeUpdateState> change) =>
		Update(state => state with { Update = change(state.Update) });

	void Update(Func<BridgeState, BridgeState> change) {
		lock (_gate) {
			var state = change(_state) with {
				UpdatedAt = _time.GetUtcNow()
			};
			// Compared with UpdatedAt put back, so a change that alters nothing neither bumps
			// UpdatedAt nor rewrites the file.
			if ((state with { UpdatedAt = _state.UpdatedAt }) == _state) return;        // nothing actually changed

			_state = state;
			// TrySetResult, because the agent may reach Connected many times while the task can
			// complete only once.
			if (state.Connection == BridgeConnectionState.Connected) _connected.TrySetResult();

			try {
				_store.Write(state);
				// A successful write re-arms the warning for the next failure.
				_writeFailed = false;
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				// A status nobody can read must not take the agent down.
				if (!_writeFailed) {
					_logger.LogWarning("Could not write the state file {Path}: {Error}", _store.Path, ex.Message);
					_writeFailed = true;
				}
			}
		}
	}
}
