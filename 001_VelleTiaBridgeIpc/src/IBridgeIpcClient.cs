namespace VelleTia.Bridge.Ipc;

/// <summary>
/// The local contract with the bridge service. Each call is one request and one response.
/// </summary>
public interface IBridgeIpcClient
{
    /// <summary>
    /// Each call opens its own connection, sends one request and reads one response.
    /// </summary>
    Task<BridgeStatusInfo> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<IpcServiceList> ListServicesAsync(CancellationToken cancellationToken = default);

    Task<IpcService> AddServiceAsync(AddServiceRequest request, CancellationToken cancellationToken = default);

    Task<IpcService> EditServiceAsync(EditServiceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the service as it was before removal.
    /// </summary>
    Task<IpcService> RemoveServiceAsync(string service, CancellationToken cancellationToken = default);

    Task<ServiceTestResult> TestServiceAsync(string service, CancellationToken cancellationToken = default);

    Task<EnrollResult> EnrollAsync(EnrollRequest request, CancellationToken cancellationToken = default);

    /// <summary>Allow or forbid the service from installing updates, on its own.</summary>
    Task SetAutoUpdateAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check for an update now and say whether one is offered.
    /// </summary>
    Task<UpdateNowResult> UpdateNowAsync(CancellationToken cancellationToken = default);
}
