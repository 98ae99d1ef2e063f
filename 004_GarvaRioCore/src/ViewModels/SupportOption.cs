namespace GarvaRio.Core.ViewModels;

/// <summary>A dropdown entry: what the server wants sent, and its label.</summary>
public sealed record SupportOption(string Value, string Label)
{
    /// <summary>
    /// Controls that show items through ToString display the label, not the value sent to the
    /// server.
    /// </summary>
    public override string ToString() => Label;
}
