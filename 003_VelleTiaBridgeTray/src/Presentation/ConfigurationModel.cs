namespace VelleTia.Bridge.Tray.Presentation;

using System.Globalization;

using VelleTia.Bridge.Ipc;

/// <summary>One add/edit dialog's validated inputs.</summary>
/// <param name="Name">Alias of the service.</param>
/// <param name="Host">The host the Service dials.</param>
/// <param name="Port">TCP port, 1–65535.</param>
/// <param name="Enabled">Whether the service is enabled.</param>
public sealed record ServiceInput(string Name, string Host, int Port, bool Enabled)
{
    /// <summary>
    /// Validates the dialog fields: name is required, the host has no spaces, the port
    /// is in range.
    /// </summary>
    public static bool TryParse(string name, string host, string port, bool enabled, out ServiceInput? input, out string? error)
    {
        input = null;
        // Name and host are stored trimmed, so "  db  " is saved as "db".
        name = name.Trim();
        host = host.Trim();
        // NumberStyles.None rejects signs, spaces and separators, so "+80", "-1" and "8 0" all
        // fail; a value too large for int also fails TryParse rather than throwing. The range
        // check then keeps 1–65535.
        error = name.Length == 0 ? "Enter an alias for the service."
            : host.Length == 0 || host.Any(char.IsWhiteSpace) ? "Enter the host name or IP address, without spaces."
            : !int.TryParse(port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _) || int.Parse(port.Trim(), CultureInfo.InvariantCulture) is < 1 or > 65535
            ? "Enter a TCP port between 1 and 65535."
            : null;

        if (error is null)
        {
            // The port is parsed a second time here; it cannot throw because the error branch
            // above already proved it parses.
            input = new ServiceInput(name, host, int.Parse(port.Trim(), CultureInfo.InvariantCulture), enabled);
        }

        return error is null;
    }
}

/// <summary>The dialog's state: the Service's view, reloaded after every mutation.</summary>
/// <param name="client">The local IPC client to the service.</param>
public sealed class ConfigurationModel(IBridgeIpcClient client)
{
    /// <summary>
    /// Every call goes through this client; a failed call is mapped by IsExpected and Failure
    /// rather than thrown to the window.
    /// </summary>
    private IBridgeIpcClient _client = client;
    private readonly FooterMessage _footer = new();

    /// <summary>The last status the service returned, or null when it could not be read.</summary>
    public BridgeStatusInfo? Status { get; private set; }

    /// <summary>The error from the last failed read, or null once a read succeeds.</summary>
    public string? Unavailable { get; private set; } = "Service not running";

    /// <summary>True when the service has reported that this login may change it.</summary>
    public bool CanChange => Status?.CallerCanChange ?? false;

    /// <summary>True when the service answered but this login may not change it.</summary>
    public bool RequiresElevation => Status is not null && !CanChange;

    /// <summary>True when the service has no enrollment yet.</summary>
    public bool NeedsEnrollment => Status is { Enrolled: false };

    /// <summary>The asset version waiting for the user's approval, or null.</summary>
    public string? UpdateVersion => Status?.Update is { AwaitsApproval: true } update ? update.Version : null;

    /// <summary>The connection indicator derived from the service's state.</summary>
    public ConnectionIndicator Connection => Status switch
    {
        null => ConnectionIndicator.Disconnected,
        { Connection: IpcConnectionState.NotEnrolled } or { Enrolled: false } => ConnectionIndicator.NotEnrolled,
        { Connection: null or IpcConnectionState.Connecting or IpcConnectionState.Starting } => ConnectionIndicator.Connecting,
        { Connection: IpcConnectionState.Connected } => ConnectionIndicator.Connected,
        _ => ConnectionIndicator.Disconnected,
    };

    /// <summary>The PelvoTor server this Bridge is enrolled with, or null.</summary>
    public string? ServerText => Status?.ServerUrl is { } server ? "Server: " + server : null;

    /// <summary>The public bridge id, or null when not enrolled.</summary>
    public string? BridgeIdText => Status?.BridgeId is { } id ? $"Bridge id: {id}" : null;

    /// <summary>The version: the canonical value, or the build value without its metadata.</summary>
    public string? VersionText => Status is { } status ? "Version " + (status.CanonicalVersion ?? status.BridgeVersion.Split('+')[0]) : null;

    /// <summary>The full build value.</summary>
    public string? VersionDetail => Status is { } status ? "Build " + status.BridgeVersion : null;

    /// <summary>The offer link: "Update now" normally, "Install it" for an older version.</summary>
    public string? UpdateLinkText => UpdateVersion is null ? null
        : UpdateIsOlder ? "PelvoTor assigned an older version – Install it"
        : "A new version is available – Update now";

    /// <summary>True when the offered version is not newer than the running one.</summary>
    public bool UpdateIsOlder => Status?.Update is { AwaitsApproval: true } update && update.IsOlder;

    /// <summary>The entity reference text.</summary>
    public string? EntityText => Status?.Entity is { } entity ? $"Entity: {entity.Slug} - {entity.EntityId}" : null;

    /// <summary>The footer's current message: the marker plus its text and tone.</summary>
    public FooterLine? Message => _footer.Current;

    /// <summary>Reports an operation's outcome in the footer.</summary>
    public void Report(OperationOutcome outcome) => _footer.Report(outcome);

    /// <summary>
    /// With no status the window shows why it could not read; otherwise the text appears only when
    /// the indicator is Disconnected, so NotEnrolled and Connecting states yield null here. The
    /// service's detail, when present, is appended after a colon.
    /// </summary>
    private string? ConnectionError => Status is null
        ? (Unavailable ?? "Service not running") + ". The window retries every few seconds."
        : Connection != ConnectionIndicator.Disconnected ? null
        : (Status.Connection switch
        {
            IpcConnectionState.Revoked => "Revoked by PelvoTor: enroll again",
            IpcConnectionState.ServerMismatch => "Enrolled with another PelvoTor server",
            IpcConnectionState.NotConfigured => "No PelvoTor server is configured",
            IpcConnectionState.Stopped => "The Bridge service stopped",
            _ => "Disconnected from PelvoTor; retrying",
        }) + (Status.Detail is { Length: > 0 } detail ? ": " + detail : string.Empty);

    private string? ConfigurationError => Status?.ConfigurationError is { } error
        ? "The configuration file is not valid; the last valid configuration stays in effect. " + error
        : null;

    /// <summary>The grid rows backed by the service's identity keys.</summary>
    public IReadOnlyList<ServiceRow> Rows
    {
        get
        {
            var rows = new List<ServiceRow>();
            // A null status yields an empty grid rather than null. OpenSessions shows blank when
            // the service did not report a count.
            rows.AddRange((Status?.Services ?? []).Select(s => new ServiceRow(
                s.ServiceKey,
                s.Name,
                $"{s.Host}:{s.Port}",
                s.Enabled ? "Yes" : "No",
                TrayPresenter.Of(s),
                s.OpenSessions?.ToString(CultureInfo.InvariantCulture) ?? string.Empty)));
            return rows;
        }
    }

    /// <summary>The service's record for one grid row, by service key.</summary>
    public IpcServiceStatus? Find(Guid serviceKey) =>
        Status?.Services.FirstOrDefault(s => s.ServiceKey == serviceKey);

    /// <summary>Re-reads status from the service; a dead pipe becomes the unavailable message.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A successful read clears Unavailable; each failure path below clears Status, so
            // exactly one of the two is null after a refresh.
            Status = await _client.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            Unavailable = null;
        }
        catch (BridgeServiceUnavailableException)
        {
            Status = null;
            // This fixed text matches the initial value of Unavailable, so the window reads the
            // same before the first refresh and after the pipe drops.
            Unavailable = "Service not running";
        }
        catch (Exception ex) when (ex is UntrustedBridgeEndpointException or IpcProtocolException or BridgeIpcException)
        {
            Status = null;
            Unavailable = ex.Message;
        }

        // The footer is refreshed after every read, including a failed one, so a dead pipe
        // immediately raises the connection line above any action message.
        _footer.Observe(ConnectionError, ConfigurationError);
        // A refusal with the same time stamp as the one already shown is ignored, so repeated
        // refreshes do not re-rank it above a later action.
        _footer.ObserveRefusal(Status?.LastTunnelRefusal?.At, Status?.LastTunnelRefusal?.Message);
    }

    /// <summary>Adds a service over local IPC; rejections come back verbatim.</summary>
    public Task<OperationOutcome> AddAsync(ServiceInput input, CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            var iservice = await _client.AddServiceAsync(new AddServiceRequest
            {
                Name = input.Name,
                Host = input.Host,
                Port = input.Port,
                Enabled = input.Enabled,
            }, cancellationToken).ConfigureAwait(false);
            return "Added '" + iservice.Name + "'.";
        });

    /// <summary>Edits a service's name and enabled state.</summary>
    public Task<OperationOutcome> EditAsync(Guid serviceKey, ServiceInput input, CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            // Only the name and enabled flag are sent; host and port from the dialog are not part
            // of an edit.
            var iservice = await _client.EditServiceAsync(new EditServiceRequest
            {
                Service = serviceKey.ToString(),
                Name = input.Name,
                Enabled = input.Enabled,
            }, cancellationToken).ConfigureAwait(false);
            return "Saved '" + iservice.Name + "'.";
        });

    /// <summary>Removes a service over local IPC.</summary>
    public Task<OperationOutcome> RemoveAsync(Guid serviceKey, CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            var iservice = await _client.RemoveServiceAsync(serviceKey.ToString(), cancellationToken).ConfigureAwait(false);
            return "Removed '" + iservice.Name + "'. PelvoTor retires its tunnel and never reuses its public port.";
        });

    /// <summary>Runs the local connect test and reports its result.</summary>
    public async Task<OperationOutcome> TestAsync(Guid serviceKey, CancellationToken cancellationToken = default)
    {
        OperationOutcome outcome;
        try
        {
            var result = await _client.TestServiceAsync(serviceKey.ToString(), cancellationToken).ConfigureAwait(false);
            // A reachable-or-not answer is reported as the outcome itself. Unlike RunAsync, this
            // path does not refresh the status afterwards.
            outcome = new OperationOutcome(result.Reachable, result.Message);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            outcome = Failure(ex);
        }

        _footer.Report(outcome);
        return outcome;
    }

    /// <summary>Sets automatic installation: true installs updates itself, false waits.</summary>
    public Task<OperationOutcome> SetAutoUpdateAsync(bool enabled, CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            await _client.SetAutoUpdateAsync(enabled, cancellationToken).ConfigureAwait(false);
            return enabled ? "Updates are installed automatically."
                : "Updates wait for you: the tray shows when a version is available.";
        });

    /// <summary>Enrolls with a PelvoTor server; the result names the new bridge id.</summary>
    public Task<OperationOutcome> EnrollAsync(string serverUrl, string code, CancellationToken cancellationToken = default)
    {
        // Blank fields are rejected locally without any IPC call or refresh, but the message still
        // goes to the footer like any other outcome.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(code))
        {
            var outcome = new OperationOutcome(false, "Enter the PelvoTor server URL and the enrollment code.");
            _footer.Report(outcome);
            return Task.FromResult(outcome);
        }

        return RunAsync(async () =>
        {
            // The URL and code are trimmed only here; the blank check above has already rejected
            // whitespace-only input.
            var result = await _client.EnrollAsync(new EnrollRequest { ServerUrl = serverUrl.Trim(), Code = code.Trim() }, cancellationToken).ConfigureAwait(false);
            return $"Enrolled: this Bridge is {result.BridgeId}. It connects within a few seconds.";
        });
    }

    /// <summary>The explicit update command; its message is the service's again.</summary>
    public Task<OperationOutcome> UpdateNowAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () => (await _client.UpdateNowAsync(cancellationToken).ConfigureAwait(false)).Message);

    private async Task<OperationOutcome> RunAsync(Func<Task<string>> action)
    {
        OperationOutcome outcome;
        try
        {
            var message = await action().ConfigureAwait(false);
            outcome = new OperationOutcome(true, message);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            outcome = Failure(ex);
        }

        _footer.Report(outcome);
        // The refresh runs after the report, so the footer's connection and configuration lines
        // reflect the state the operation left behind; a connection error still out-ranks the
        // reported outcome.
        await RefreshAsync().ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// Only these IPC failures become footer messages; any other exception propagates to the caller
    /// and nothing is reported.
    /// </summary>
    private static bool IsExpected(Exception ex) =>
        ex is BridgeIpcException or BridgeServiceUnavailableException or UntrustedBridgeEndpointException or IpcProtocolException;

    private static OperationOutcome Failure(Exception ex) =>
        new(false, ex is BridgeServiceUnavailableException ? "Service not running: " + ex.Message : ex.Message);
}
