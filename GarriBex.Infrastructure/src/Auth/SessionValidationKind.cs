/*
 * Declares three session check outcomes: Valid, TransientFailure and Revoked.
 */
namespace GarriBex.Infrastructure.Auth;

public enum SessionValidationKind
{
    Valid,
    TransientFailure,
    Revoked
}
