/*
 * Outcomes recorded for a call, from completed through missed, declined or cancelled.
 */
namespace Telnotor.Common.enums;

public enum CallStatus
{
    Completed,
    Missed,
    Declined,
    Cancelled
}
