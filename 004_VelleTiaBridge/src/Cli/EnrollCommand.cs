/*
 * Adds an "enroll" command whose action reads the two required options and runs EnrollAsync inside
 * the context's guard. EnrollAsync builds a BridgeEnrollment from the context's paths and
 * configuration plus an HTTP client factory from a private service provider, then awaits the
 * redemption. A rejected enrollment ends through the context's Fail with its message; a success
 * prints the bridge id and server, and any replaced id, then returns 0.
 */
using System.CommandLine;
using VelleTia.Bridge.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace VelleTia.Bridge.Cli;

/// <summary>
/// "enroll": redeems a one-time enrollment code, replacing any identity this machine has. The client
/// the redemption needs is built here, for this one call.
/// </summary>
internal sealed class EnrollCommand
{
    private readonly BridgeCommandLine _cli;

    public EnrollCommand(BridgeCommandLine cli) => _cli = cli;

    public Command Build()
    {
        var server = new Option<string>("--server") { Description = "The PelvoTor server URL, as shown with the enrollment code (https://...).", Required = true };
        var code = new Option<string>("--code") { Description = "The one-time enrollment code (dsn_enr_...), valid for 24 hours.", Required = true };

        var command = new Command("enroll", "Enroll this Bridge with PelvoTor using a one-time enrollment code.");
        command.Options.Add(server);
        command.Options.Add(code);
        command.SetAction((parse, token) =>
        {
            var context = _cli.Context(parse);
            // The null-forgiving reads rely on both options being Required, so a missing option
            // fails at parsing before this action runs.
            return context.GuardAsync(() => EnrollAsync(context, parse.GetValue(server)!, parse.GetValue(code)!, token));
        });
        return command;
    }

    private static async Task<int> EnrollAsync(CliContext context, string serverUrl, string code, CancellationToken cancellationToken)
    {
        // The provider exists only to supply IHttpClientFactory through AddHttpClient; the finally
        // below disposes it on success, rejection or any propagating exception.
        var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        try
        {
            var enrollment = new BridgeEnrollment(
                context.Paths,
                context.Configuration,
                services.GetRequiredService<IHttpClientFactory>());

            EnrollmentOutcome outcome;
            try
            {
                outcome = await enrollment.EnrollAsync(serverUrl, code, cancellationToken).ConfigureAwait(false);
            }
            catch (BridgeEnrollmentException rejected)
            {
                // Expected failures exit non-zero with their message; anything else propagates.
                return context.Fail(rejected.Message);
            }

            // The pattern binds replaced only when ReplacedBridgeId is non-null, so this line
            // prints just when the outcome reports a previous identity.
            if (outcome.ReplacedBridgeId is { } replaced)
                context.Output.WriteLine($"Replaced the previous identity (bridge {replaced}).");
            context.Output.WriteLine($"Enrolled: this Bridge is {outcome.BridgeId} on {outcome.ServerUrl}.");
            context.Output.WriteLine("The service connects within a few seconds; run 'status' to check.");
            return 0;
        }
        finally
        {
            await services.DisposeAsync().ConfigureAwait(false);
        }
    }
}
