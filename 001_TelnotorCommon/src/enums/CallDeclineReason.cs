/*
 * Reasons a call can go unanswered, from an explicit decline to a timeout.
 */
namespace Telnotor.Common.enums;

public enum CallDeclineReason
{
    Declined,
    Busy,
    Timeout,
    Cancelled,
    Unavailable
}
