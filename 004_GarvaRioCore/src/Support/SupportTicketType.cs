namespace GarvaRio.Core.Support;

/// <summary>Display labels for a ticket's type, the same words the report form offers.</summary>
public static class SupportTicketType
{
    public static string Label(string? type) => type switch
    {
        "problem" => "Problem",
        "suggestion" => "Suggestion",
        "change" => "Change request",
        _ => type ?? string.Empty,
    };
}
