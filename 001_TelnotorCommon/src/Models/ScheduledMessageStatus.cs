/*
 * States of a scheduled message; Pending is zero, so it is the default.
 */
namespace Telnotor.Common.Models;

public enum ScheduledMessageStatus
{
    Pending = 0,
    Sent = 1,
    Cancelled = 2,
    Failed = 3
}
