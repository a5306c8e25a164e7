namespace SelvaFen.Core.Service;

/// <summary>How the backups stand, in one word, for the tray agent's icon and headline (the Agent_ texts).</summary>
public enum AgentOverall { NoRuns, AllGood, SomeWarnings, SomeFailed, Overdue }
