using VelleTia.Bridge.Hosting;

namespace VelleTia.Bridge.Identity;

/// <summary>
/// <c>device.server</c>: the URL the Bridge's credential was issued by, read by
/// <see cref="SessionService.Reset"/>.
/// <para>
/// A credential is matched only on the server that issued it, so without this file a
/// reset could be requested over an installation-specific link (the enrolment token a
/// packaged install embeds, or a configured link) that differs from the link the
/// credential was issued by, and the user would be deleted on the wrong server.
/// <c>device.server</c> lets the reset name that server explicitly, and <see
/// cref="BridgeService"/> reports a configuration whose <c>server_url</c> has moved over
/// the link.
/// </para>
/// </summary>
public sealed class CredentialServer
{
    /// <summary>A credential written more than this after <c>device.server</c> belongs to another enrolment.</summary>
    internal static readonly TimeSpan SameEnrollment = TimeSpan.FromMinutes(1);

    public const string FileName = "device.server";

    private readonly BridgePaths _paths;

    public CredentialServer( BridgePaths paths )
    {
        _paths = paths;
    }

    /// <summary>The URL committed with the credential, or <c>null</c> when there is none.</summary>
    public string? Read()
    {
        try
        {
            string text = File.ReadAllText( _paths.CredentialServerFile ).Trim();
            // A file that is empty or holds only whitespace counts as no committed server, just
            // like a missing file.
            return text.Length == 0 ? null : text;
        }
        catch ( Exception ex ) when ( ex is FileNotFoundException or DirectoryNotFoundException )
        {
            return null;
        }
    }

    /// <summary>
    /// Commits the server the Bridge enrolled through; the caller validates the URL
    /// before it gets here.
    /// </summary>
    public void Write( string serverUrl )
    {
        Directory.CreateDirectory( _paths.DataRoot );

        string temporary = $"{_paths.CredentialServerFile}.tmp";
        // The URL is written to a temporary file and then moved over the real one. A reader
        // therefore sees either the old URL or the new one, never a partial write.
        File.WriteAllText( temporary, Normalize( serverUrl ) + Environment.NewLine );
        File.Move( temporary, _paths.CredentialServerFile, overwrite: true );
        UnixFileOwnership.CopyFrom( _paths.DataRoot, _paths.CredentialServerFile );
    }

    /// <summary>Whether two server URLs name the same server, tolerating a trailing slash.</summary>
    public static bool Same( string left, string right )
    {
        // If either side is null, the result is false, so a missing URL never matches.
        return left != null
            && right != null
            && string.Equals( Normalize( left ), Normalize( right ), StringComparison.OrdinalIgnoreCase );
    }

    /// <summary>
    /// The message the Bridge reports when its configuration names a server other than
    /// the one the credential was issued by, or <c>null</c> when they agree or there is
    /// no single server to name.
    /// </summary>
    /// <remarks>
    /// The recovery is the configured reset, signed on the server that issued the
    /// credential or re-enrolled on the new one.  The message names the server the
    /// credential belongs to rather than only the mismatch, so the fix is unambiguous.
    /// </remarks>
    public string? Mismatch( string serverUrl )
    {
        string? issued = Read();

        // With no committed server, or one older than the credential by more than a minute, the
        // current URL becomes the reference. The method then returns null, so the first run after
        // enrolment never warns.
        if ( issued == null || Stale() )
        {
            // No committed server, or one from another enrolment: this enrolment's
            // single known server is the reset's reference until the next enrolment.
            try
            {
                // A failed write leaves device.server as it was. The next call tries again, and
                // still reports no mismatch.
                Write( serverUrl );
            }
            catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
            {
                // A read-only data directory cannot move a committed server.
            }

            return null;
        }

        return Same( issued, serverUrl )
            ? null
            : $"This Bridge was enrolled with {issued}, but the configuration file points to {Normalize( serverUrl )}. "
                + $"A credential only works on the server that issued it: set server_url back to {issued}, "
                + "or enroll again with an enrollment code from the new server.";
    }

    /// <summary>
    /// <c>device.server</c> is stale when the credential was written more than
    /// <see cref="SameEnrollment"/> after it: it then comes from another enrolment.
    /// </summary>
    private bool Stale()
    {
        try
        {
            DateTime written = File.GetLastWriteTimeUtc( _paths.CredentialServerFile );
            DateTime credential = File.GetLastWriteTimeUtc( _paths.CredentialFile );

            // File.GetLastWriteTimeUtc does not throw for a missing file, so the Exists check
            // decides. For example, a credential written 5 minutes after device.server gives 5 > 1
            // minute, so the file is stale.
            return File.Exists( _paths.CredentialFile ) && credential - written > SameEnrollment;
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            // When the timestamps cannot be read, the committed server is kept rather than
            // overwritten.
            return false;
        }
    }

    private static string Normalize( string serverUrl )
    {
        return serverUrl.Trim().TrimEnd( '/' );
    }
}
