namespace SelvaFen.Core.Service;

/// <summary>One overdue task, for the service dialog.</summary>
public sealed record AgentOverdue(string Task, int Days);
