/*
 * Writes a status report as labelled lines whose values start in one column, then a table of
 * services. Continuation lines for the connection detail and the configuration error are indented
 * to that same column. Entity, last refusal and open sessions appear only when present, while
 * other missing values print as "unknown", "not configured", "none" or "-".
 */
using System.Globalization;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Cli;

internal sealed partial class StatusCommand
{
    /// <summary>Print a status report, live or read from the state file, the same way.</summary>
    internal static void Print(TextWriter output, BridgeStatusInfo status)
    {
        output.WriteLine("Service:      " + DescribeProcess(status));
        // A null connection prints "unknown" with no Since text; otherwise Describe and Since are
        // joined on the same line.
        output.WriteLine("Connection:   " + (status.Connection is { } connection ? Describe(connection) + Since(status.Since) : "unknown"));
        if (!string.IsNullOrWhiteSpace(status.Detail))
            output.WriteLine("              " + status.Detail);
        output.WriteLine("Server:       " + (status.ServerUrl ?? "not configured"));
        output.WriteLine("Enrolled:     " + (status.Enrolled ? "yes" : "no") + (status.BridgeId is { } bridgeId ? $" (bridge {bridgeId})" : string.Empty));
        if (status.Entity is { } entity)
            output.WriteLine($"Entity:       {entity.Name} ({entity.Slug})");
        output.WriteLine("Config file:  " + status.ConfigurationFile);
        if (status.ConfigurationError is { } configurationError)
            output.WriteLine("              " + configurationError);
        output.WriteLine("Auto-update:  " + (status.AutoUpdate ? "on" : "off"));
        output.WriteLine("Update:       " + (IpcUpdateText.Describe(status.Update) ?? "none"));
        // The refusal time is shown in local time with invariant digits and a 24-hour clock,
        // followed by the refusal message.
        if (status.LastTunnelRefusal is { } refusal)
            output.WriteLine($"Last refusal: {refusal.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {refusal.Message}");
        if (status.OpenSessions is { } open)
            output.WriteLine($"Sessions:     {open} open");

        // With no services the table is never built and the method ends here.
        if (status.Services.Count == 0)
        {
            output.WriteLine("Services:     none configured");
            return;
        }

        output.WriteLine("Services:");
        var table = new TextTable("ALIAS", "HOST", "PORT", "ENABLED", "PELVOTOR", "SESSIONS", "REACHABLE");
        foreach (var service in status.Services)
        {
            // A null session count or a null reachability prints "-"; an unreachable target adds
            // its TargetDetail after "no: ".
            table.Add(
                service.Name,
                service.Host,
                service.Port.ToString(CultureInfo.InvariantCulture),
                service.Enabled ? "yes" : "no",
                service.PelvoTorStatus,
                service.OpenSessions?.ToString(CultureInfo.InvariantCulture) ?? "-",
                service.TargetReachable switch { true => "yes", false => "no: " + service.TargetDetail, null => "-" });
        }

        table.WriteTo(output);
    }
}
