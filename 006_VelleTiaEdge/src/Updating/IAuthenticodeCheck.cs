namespace VelleTia.Edge.Updating;

/// <summary>Authenticode verification of a staged update file.</summary>
public interface IAuthenticodeCheck
{
    /// <summary>
    /// Verifies the Authenticode signature of a staged file.
    /// </summary>
    AuthenticodeResult Check(string file);
}
