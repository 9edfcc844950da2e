namespace VelleTia.Edge.Identity;

/// <summary>Source of access tokens for the agent.</summary>
public interface IAgentTokenProvider
{
    /// <summary>
    /// Returns an access token for authenticating the agent.
    /// </summary>
    Task<AccessToken> GetAsync(CancellationToken cancellationToken);
}
