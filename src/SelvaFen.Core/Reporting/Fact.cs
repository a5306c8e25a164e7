namespace SelvaFen.Core.Reporting;

/// <summary>One number for the report and the e-mail.</summary>
public sealed record Fact(string Label, string Value, string? Tip = null)
{
    /// <summary>
    /// Replaces the record's generated member list and leaves Tip out, so Fact("Runs", "12") gives
    /// "Runs: 12".
    /// </summary>
    public override string ToString() => $"{Label}: {Value}";
}
