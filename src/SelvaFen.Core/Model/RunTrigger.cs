namespace SelvaFen.Core.Model;

/// <summary>
/// How a scheduled run was triggered: which scheduled time came due and whether it is
/// a catch-up run (<see cref="CatchUp"/>) rather than the run for that time itself.
/// </summary>
public sealed record RunTrigger(DateTime DueUtc, bool CatchUp);
