namespace Telnotor.Common.Models;

/// <summary>
/// One leave type's allowance for the caller: how much they have, how much they
/// have consumed, and what is left.
/// </summary>
public class LeaveBalanceItem
{
    public string LeaveType { get; set; } = string.Empty;
    /// <summary>
    /// Whole days only; for example, 20 allowed and 5 used leaves 15, if RemainingDays holds that
    /// difference.
    /// </summary>
    public int AllowanceDays { get; set; }
    public int UsedDays { get; set; }
    public int RemainingDays { get; set; }
}

public class LeaveBalanceResponse
{
    public int Year { get; set; }
    public List<LeaveBalanceItem> Items { get; set; } = [];
}

/// <summary>
/// Keys are leave type names and values are days per year.
/// </summary>
public class UpdateLeaveAllowancesRequest
{
    public Dictionary<string, int> DaysPerYear { get; set; } = [];
}
