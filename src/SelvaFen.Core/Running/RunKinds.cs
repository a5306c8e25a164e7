namespace SelvaFen.Core.Running;

/// <summary>What started a run.</summary>
public enum RunKind { Manual, ManualFull, Scheduled, Simulation, Verification }

/// <summary>The answer to a request to start a run.</summary>
public enum StartResult { Started, Busy, NotFound, Disabled, NothingDue }

/// <summary>What became of a power step: carried out, cancelled from the program, or
/// cancelled by the user in the prompt.</summary>
public enum PowerDecision { Proceed, CancelledByUser, CancelledInWindow }
