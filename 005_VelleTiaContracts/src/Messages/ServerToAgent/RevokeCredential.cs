using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

// Operator action: immediately invalidate a previously-issued DB credential —
// used when credential material may have been exposed (machine compromise,
// secret leaked into a log, etc).
//
// Server applies the Status transition locally before sending (Issued|Delivered|
// Active → Revoked) and writes a credential_lifecycle row, then sends RevokeCredential
// matching the same CredentialId. Agent stops using that credential on its
// current live connection and re-fetches a fresh credential on its next probe cycle.
[MessageType("RevokeCredential", Direction.ServerToAgent)]
public sealed record RevokeCredential(
    long CredentialId
) : IMessage;
