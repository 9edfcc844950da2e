namespace VelleTia.Bridge.Identity;

/// <summary>Why an enrollment stopped, and what the user is told.</summary>
public enum EnrollmentFailure
{
    /// <summary>The token, the URL or a name is wrong. The user can fix and retry.</summary>
    InvalidInput,

    /// <summary>The server refused the request. Read the message before retrying.</summary>
    Refused,

    /// <summary>The server could not be reached, or it returned something that is not ours.</summary>
    Unreachable,
}
