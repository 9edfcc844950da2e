/*
 * Tests the update rules. The download policy lets updates come only from the configured server.
 * ServerAddress derives socket and HTTP bases from the configured scheme. Versions are compared by
 * semantic version. UpdatePolicy refuses to run an agent below the minimum version in the welcome.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelleTia.Contracts.Messages.ServerToAgent;
using VelleTia.Edge.Connection;
using VelleTia.Edge.Updating;

namespace VelleTia.Edge.Tests;

public class UpdateRulesTests
{
    /// <summary>
    /// Host names match ignoring case, and 443 counts the same as no port for https. Another host,
    /// another port, a relative URL or an ftp server is refused. Plain http is accepted here only
    /// in the loopback case, where the port must match.
    /// </summary>
    [Theory]
    [InlineData("wss://updates.example.test/agent", "https://updates.example.test/a.zip", true)]
    [InlineData("https://updates.example.test", "https://UPDATES.example.test:443/a.zip", true)]
    [InlineData("ws://updates.example.test", "http://updates.example.test/a.zip", false)]
    [InlineData("wss://updates.example.test", "https://other.example.test/a.zip", false)]
    [InlineData("wss://updates.example.test", "https://updates.example.test:8443/a.zip", false)]
    [InlineData("wss://updates.example.test", "a.zip", false)]
    [InlineData("ws://127.0.0.1:5000", "http://127.0.0.1:5000/a.zip", true)]
    [InlineData("ws://127.0.0.1:5000", "http://127.0.0.1:5001/a.zip", false)]
    [InlineData("ftp://updates.example.test", "https://updates.example.test/a.zip", false)]
    public void UpdatesDownloadOnlyOverHttpsFromTheConfiguredServer(string server, string url, bool allowed)
    {
        // A refusal comes back as the exception Record.Exception catches; acceptance means no
        // exception.
        var refused = Record.Exception(() => new UpdateDownloadPolicy(server).Authorize(url));

        Assert.Equal(allowed, refused is null);
        if (!allowed) Assert.IsType<UpdateSourceRefusedException>(refused);
    }

    /// <summary>
    /// The path and query of the configured address are dropped, and the port is kept. ws and http
    /// give ws and http, while wss and https give wss and https, with the scheme read ignoring
    /// case. Another scheme, no scheme or a blank address fails and leaves the address null.
    /// </summary>
    [Theory]
    [InlineData("https://host.example.test/base?x=1", "wss://host.example.test/agent", "https://host.example.test/")]
    [InlineData("ws://localhost:5000", "ws://localhost:5000/agent", "http://localhost:5000/")]
    [InlineData("WSS://host.example.test:8443", "wss://host.example.test:8443/agent", "https://host.example.test:8443/")]
    [InlineData("ftp://host.example.test", null, null)]
    [InlineData("host.example.test", null, null)]
    [InlineData(" ", null, null)]
    public void ServerAddressDerivesSocketAndHttpFromTheScheme(string configured, string? socket, string? http)
    {
        Assert.Equal(socket is not null, ServerAddress.TryParse(configured, out var address));
        Assert.Equal(socket, address?.Socket("/agent").ToString());
        Assert.Equal(http, address?.Http.ToString());
    }

    /// <summary>
    /// Build metadata after a plus is ignored, and a missing patch counts as zero. Prerelease
    /// labels match ignoring case, but a prerelease is not the release. Text that is not a version
    /// still matches ignoring case and build part, and two nulls are never the same.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.2.0+abc", true)]
    [InlineData("1.2", "1.2.0", true)]
    [InlineData("1.2.0-RC1", "1.2.0-rc1", true)]
    [InlineData("1.2.0-rc1", "1.2.0", false)]
    [InlineData("build+x", "BUILD", true)]
    [InlineData(null, null, false)]
    public void AgentVersionsAreTheSameBySemanticVersion(string? left, string? right, bool same)
    {
        Assert.Equal(same, AgentVersions.Same(left, right));
        // 0.9 comes first, so Find must pass over a non-matching entry and return the list's own
        // text, not the wanted one.
        Assert.Equal(same ? left : null, AgentVersions.Find(left is null ? [] : ["0.9", left], right ?? ""));
    }

    /// <summary>
    /// The minimum is compared by number, so 1.10.0 is above 1.9.0, and a prerelease is below its
    /// release. A dev agent is allowed against a minimum of 2.0.0.
    /// </summary>
    [Theory]
    [InlineData("2.0.0", "2.0.0", true)]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.9.0", "1.10.0", false)]
    [InlineData("2.0.0-beta", "2.0.0", false)]
    [InlineData("dev", "2.0.0", true)]
    public void AgentBelowTheMinimumVersionMayNotExecute(string agent, string minimum, bool allowed)
    {
        var welcome = new Welcome(DateTimeOffset.UnixEpoch, 30, 0, minimum, 1);

        Assert.Equal(allowed, new UpdatePolicy(NullLogger<UpdatePolicy>.Instance).Decide(agent, welcome).ExecutionAllowed);
    }
}
