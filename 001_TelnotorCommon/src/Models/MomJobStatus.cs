/*
 * Job lifecycle states with fixed numbers; None is zero, so it is the default.
 */
namespace Telnotor.Common.Models;

public enum MomJobStatus
{
    None = 0,
    Pending = 1,
    Running = 2,
    Succeeded = 3,
    Failed = 4,
}
