/*
 * Outcome codes for a login attempt; Success is 0 and the rest follow in declared order.
 */
namespace Braritro.Feed.Client.Messages;

public enum LoginResults
{
    Success,
    InvalidCredentials,
    AuthServerConnectionError,
    NotAllowed,
    Locked,
    Unused
}
