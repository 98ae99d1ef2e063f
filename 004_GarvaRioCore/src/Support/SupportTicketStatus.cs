namespace GarvaRio.Core.Support;

/// <summary>Display labels for a ticket's status ("new", "needInfo", "closed", "wontDo").</summary>
public static class SupportTicketStatus
{
    /// <summary>
    /// A closed ticket with a fixed-in version reads "Fixed in …"; a status this app does not know
    /// is shown as it came.
    /// </summary>
    public static string Label(string? status, string? fixedInVersion) => status switch
    {
        "new" => "Received",
        "needInfo" => "Waiting for your reply",
        "closed" => string.IsNullOrWhiteSpace(fixedInVersion) ? "Closed" : "Fixed in version " + fixedInVersion,
        "wontDo" => "Won't be done",
        _ => status ?? string.Empty,
    };
}
