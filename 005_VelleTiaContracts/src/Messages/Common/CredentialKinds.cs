/*
 * Snake_case names for credential kinds, kept as string constants so the same literal is shared
 * wherever a credential's kind is written or compared.
 */
namespace VelleTia.Contracts.Messages.Common;

public static class CredentialKinds
{
    public const string OAuthAccessToken = "oauth_access_token";
    public const string OAuthRefreshToken = "oauth_refresh_token";
    public const string ConnectionString = "connection_string";
    public const string Password = "password";
    public const string SshKey = "ssh_key";
    public const string PersonalAccessToken = "personal_access_token";
    public const string ClientSecret = "client_secret";
    public const string ApiParameters = "api_parameters";
}
