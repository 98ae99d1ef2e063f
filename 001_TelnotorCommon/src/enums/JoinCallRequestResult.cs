/*
 * Seven outcomes that a request to join an ongoing call can return.
 */
namespace Telnotor.Common.enums;

public enum JoinCallRequestResult
{
    NoActiveCall,
    HostUnavailable,
    RequestSent,
    AlreadyInCall,
    Joined,
    WaitingForApproval,
    OwnerOffline,
}
