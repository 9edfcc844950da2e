namespace VelleTia.Edge.Identity;

/// <summary>
/// The agent determined it must stop and wait for its installer: authentication cannot proceed
/// without a fresh enrollment code, and none was installed.
///
/// Refusing to spin is the point: retrying could never make progress, so the agent parks in an
/// idle state instead.
/// </summary>
public class ReinstallRequiredException : Exception
{
    /// <summary>
    /// Being a base class lets callers catch credential rejections and enrollment refusals with a
    /// single handler.
    /// </summary>
    public ReinstallRequiredException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown when the control plane refused an enrollment code, with the reason the envelope carried.
///
/// Swallowed when the device already holds a credential: the refusal is remembered and the
/// existing identity kept. Fatal only for the agent's very first identity.
/// </summary>
public sealed class EnrollmentRejectedException : ReinstallRequiredException
{
    public EnrollmentRejectedException() : this("invalid_enrollment_code")
    {
    }

    public EnrollmentRejectedException(string error) : base(
        error == "enrollment_code_wrong_kind"
            ? $"The orchestrator refused the enrollment code ({error}): it was generated for another kind of machine (an agent code used by a PelvoTor Bridge, or the other way round). The code was not spent: use it with the right product, or generate a code of the right kind in PelvoTor."
            : $"The orchestrator refused the enrollment code ({error}): it expired, was already used, or was mistyped. Generate a new code in velletia-web and reinstall the agent with it.")
    {
        Error = error;
    }

    /// <summary>
    /// The control plane's stable reason, verbatim: the logs say which refusal happened.
    /// </summary>
    public string Error { get; }

    /// <summary>
    /// The code belongs to the other product: distinct reason, same recovery — a device must not
    /// retry with the code it was just shown.
    /// </summary>
    public bool WrongKind => Error == "enrollment_code_wrong_kind";
}
